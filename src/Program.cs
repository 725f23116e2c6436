/*
 * Console entry point: it reads the stored credentials once, then calls DoSync about once a second
 * until Ctrl+C, logging the message of any exception so one failed sync does not end the loop.
 * Cancelling the key press keeps the process alive long enough to close the WebSocket and exit
 * with code 0.
 */
using System;
using System.Reflection;
using System.Threading;

namespace CloudPrinter
{
    internal class Program
    {
        public static DateTime STARTTIME = DateTime.Now;
        public static int TIMEOUT = 30000;
        public static string EXEVERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public static bool stopProgram = false;

        static void Main(string[] args)
        {
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopProgram = true; };
            ConsoleService service = ConsoleService.Instance;
            service.ReadCredentialsFromFile();
            while (!stopProgram)
            {
                try
                {
                    service.DoSync();
                }
                catch (Exception ex)
                {
                    service.log(ex.Message);
                }
                Thread.Sleep(1000);
            }
            service.wsClose();
            Environment.Exit(0);
        }
    }
}
