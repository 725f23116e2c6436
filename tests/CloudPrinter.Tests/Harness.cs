using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPrinter.Tests
{
    // Runs the cloud stand-in (stubs/CloudServer) with a seed while a test class runs, and reads what the cups-pdf printers wrote.
    public class Cloud : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public const string Url = "http://127.0.0.1:5080";
        /// <summary>
        /// Only one server process exists at a time; every fixture instance and every test's Start
        /// act on this one.
        /// </summary>
        static Process server;

        public Cloud()
        {
            Start();
        }

        public void Dispose()
        {
            Stop();
        }

        static void Stop()
        {
            if (server == null || server.HasExited) return;
            server.Kill();
            server.WaitForExit();
        }

        public static void Start(Action<JObject> changeSeed = null)
        {
            Stop();
            // If /Checks still answers after our server is stopped, another process holds the port
            // and the start fails rather than test against it. A WebException here means the port
            // is free.
            try
            {
                Checks();
                throw new InvalidOperationException(Url + " is taken: stop the CloudServer running there");
            }
            catch (WebException) { }
            JObject seed = JObject.Parse(File.ReadAllText(Path.Combine(Bin, "seed.json")));
            changeSeed?.Invoke(seed);
            // The same temp path is reused, so each Start overwrites the previous seed file.
            string seedPath = Path.Combine(Path.GetTempPath(), "cloudprinter-seed.json");
            File.WriteAllText(seedPath, seed.ToString());
            server = Process.Start(new ProcessStartInfo("mono", "CloudServer.exe \"" + seedPath + "\"") { WorkingDirectory = Bin, UseShellExecute = false });
            // Spooled PDFs from earlier runs are deleted so Printouts sees only jobs printed after
            // this start.
            foreach (string printer in Printers)
                foreach (string file in Directory.GetFiles("/var/spool/cups-pdf/" + printer))
                    File.Delete(file);
            // Up to 100 polls at 200 ms, about 20 seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try { Checks(); return; }
                catch (WebException) { Thread.Sleep(200); }
            }
            throw new Exception("CloudServer did not start");
        }

        public static JArray Checks()
        {
            using (WebClient web = new WebClient())
                return JArray.Parse(web.DownloadString(Url + "/Checks"));
        }

        public static int PostCheck(string check)
        {
            using (WebClient web = new WebClient())
                return (int)JObject.Parse(web.UploadString(Url + "/Checks", check))["id"];
        }

        public static readonly string[] Printers = { "Cashier", "Kitchen", "Bar", "Invoice" };

        // printer name -> the text of every PDF it printed, once CUPS has no job left
        public static Dictionary<string, string> Printouts()
        {
            // Waits while lpstat -o lists any job, for at most 150 × 200 ms = 30 seconds; after
            // that it reads whatever files exist.
            for (int i = 0; i < 150 && Run("lpstat", "-o").Trim().Length > 0; i++)
                Thread.Sleep(200);
            // Each PDF in a printer's folder goes through pdftotext and the texts are joined with
            // newlines; an empty folder gives an empty string.
            return Printers.ToDictionary(p => p, p => string.Join("\n", Directory.GetFiles("/var/spool/cups-pdf/" + p).Select(f => Run("pdftotext", "\"" + f + "\" -"))));
        }

        static string Run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    // CloudPrinter.exe started with Mono in a folder of its own, as a user starts it.
    public class Client : IDisposable
    {
        /// <summary>
        /// A new folder for each Client, so credentials and downloaded templates the program writes
        /// don't carry over between tests.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cloudprinter-" + Guid.NewGuid().ToString("N"));
        readonly StringBuilder output = new StringBuilder();
        Process process;

        public Client(string credentials)
        {
            Directory.CreateDirectory(Dir);
            // Only the DLLs and the exe are copied, no .frx templates, so any template found in
            // Dir later was written by the program.
            foreach (string file in Directory.GetFiles(Cloud.Bin, "*.dll").Append(Path.Combine(Cloud.Bin, "CloudPrinter.exe")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(Dir, "Credentials.txt"), credentials);
            Start();
        }

        public void Start()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "CloudPrinter.exe") { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["CLOUDPRINTER_WSURL"] = "wss://127.0.0.1:5443";
            start.EnvironmentVariables["CLOUDPRINTER_REPORTURL"] = Cloud.Url;
            process = Process.Start(start);
            // The lock shares output with Log, which tests read from another thread while output
            // lines arrive.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Log
        {
            get { lock (output) return output.ToString(); }
        }

        public void WaitFor(string text, int seconds = 40)
        {
            // Polls every 100 ms, so the default 40 seconds is 400 checks; the final assert fails
            // with the whole log in its message.
            for (int i = 0; i < seconds * 10 && !Log.Contains(text); i++)
                Thread.Sleep(100);
            Assert.True(Log.Contains(text), "'" + text + "' was not logged:\n" + Log);
        }

        public bool Exited(int seconds)
        {
            // True only if the process ended within the time; ExitCode can be read only after
            // that.
            return process.WaitForExit(seconds * 1000);
        }

        public int ExitCode
        {
            get { return process.ExitCode; }
        }

        public void Dispose()
        {
            // Kills only a running process, so Dispose can run twice, as when a test disposes a
            // Client inside its using block.
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
