// Stand-in for the cloud POS service, its report server and its notification WebSocket, which can't be had here.
// Written from what CloudPrinter sends and reads; it works from seed.json (or the seed file named on the command line)
// and from the templates in Reports/. POST /Checks stands for a POS terminal that stores a check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CloudServer
{
    public class Notifications : WebSocketBehavior
    {
        public string[] Deps = new string[0];

        protected override void OnOpen()
        {
            Deps = (Context.QueryString["deps"] ?? "").Split(',');
        }
    }

    class Program
    {
        static readonly string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        static readonly HashSet<string> tokens = new HashSet<string>();
        static readonly List<JObject> checks = new List<JObject>();
        static DateTime lastChange = DateTime.Now;
        static JObject seed;
        static string idColumn;
        static WebSocketServer notifications;

        static void Main(string[] args)
        {
            seed = JObject.Parse(File.ReadAllText(args.Length > 0 ? args[0] : Path.Combine(baseDir, "seed.json")));
            idColumn = ((string)seed["Tenancy"]["POSVERSION"] ?? "").EndsWith("3.2") ? "CHECKID" : "FISCOUNTER";
            HttpServer http = new HttpServer(IPAddress.Loopback, 5080);
            http.OnGet += (s, e) => Handle(e, null);
            http.OnPost += (s, e) => Handle(e, new StreamReader(e.Request.InputStream, Encoding.UTF8).ReadToEnd());
            http.Start();
            notifications = new WebSocketServer(IPAddress.Loopback, 5443, true);
            notifications.SslConfiguration.ServerCertificate = new X509Certificate2(Path.Combine(baseDir, "server.pfx"), "cloudprinter");
            notifications.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
            notifications.AddWebSocketService<Notifications>("/check-notification");
            notifications.Start();
            Console.WriteLine("CloudServer: http://127.0.0.1:5080 wss://127.0.0.1:5443");
            Thread.Sleep(Timeout.Infinite);
        }

        static void Handle(HttpRequestEventArgs e, string body)
        {
            string path = e.Request.Url.AbsolutePath;
            int status = 200;
            string answer = null;
            lock (checks)
            {
                JObject request = body == null ? null : JObject.Parse(body);
                if (body == null && path.StartsWith("/Reports/"))
                {
                    string file = Path.Combine(baseDir, path.Substring(1));
                    answer = File.Exists(file) ? File.ReadAllText(file) : null;
                    if (answer == null) status = 404;
                }
                else if (path == "/Checks")
                    answer = body == null ? new JArray(checks).ToString() : AddCheck(request);
                else if (path == "/Login")
                    answer = Login(request);
                else if (!tokens.Contains((string)request?["LoginToken"] ?? ""))
                {
                    status = 401;
                    answer = "{\"Success\":false}";
                }
                else if (path == "/Select/HOTEL_DEPARTMENT")
                    answer = new JObject(new JProperty("ResultSets", new JArray((object)new JArray(
                        from JObject dep in seed["Departments"]
                        where request["Where"].All(w => Matches(dep, w))
                        select new JObject(request["Select"].Select(c => new JProperty((string)c, dep[(string)c]))))))).ToString();
                else if (path == "/Execute/SP_EASYPOS_PRINTLIST")
                {
                    List<JObject> open = checks.Where(c => !(bool)c["printed"]).ToList();
                    answer = new JArray(new JArray(open.Select(c => c["master"])), new JArray(open.SelectMany(c => c["details"])),
                        new JArray(open.SelectMany(c => c["payments"])), new JArray(new JObject(new JProperty("RELEASEDATE", seed["RELEASEDATE"])))).ToString();
                    e.Response.Headers["x-notifytime"] = lastChange.ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
                else if (path == "/Execute/SP_EASYPOS_PRINTDONE")
                {
                    foreach (JObject check in checks.Where(c => (int)c["id"] == (int)request["Parameters"]["FISCOUNTER"]))
                        check["printed"] = true;
                    lastChange = DateTime.Now;
                    answer = "{\"Success\":true}";
                }
                else
                    status = 404;
            }
            e.Response.StatusCode = status;
            e.Response.ContentType = "application/json";
            e.Response.WriteContent(Encoding.UTF8.GetBytes(answer ?? ""));
        }

        static string Login(JObject request)
        {
            if ((string)request["Tenant"] != (string)seed["Tenant"] || (string)request["Usercode"] != (string)seed["User"] || (string)request["Password"] != (string)seed["Password"])
                return "{\"Success\":false}";
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return new JObject(new JProperty("Success", true), new JProperty("LoginToken", token), new JProperty("TenantColumn", "HOTELID"), new JProperty("Tenancy", seed["Tenancy"])).ToString();
        }

        static bool Matches(JObject row, JToken where)
        {
            JToken value = row[(string)where["Column"]];
            if (value == null || value.Type == JTokenType.Null) value = where["IsNull"];
            return (string)where["Operator"] == "=" && (string)value == (string)where["Value"];
        }

        static string AddCheck(JObject check)
        {
            int id = checks.Count + 1;
            check["id"] = id;
            check["printed"] = false;
            check["details"] = check["details"] ?? new JArray();
            check["payments"] = check["payments"] ?? new JArray();
            foreach (JObject row in check["details"].Concat(check["payments"]).Prepend(check["master"]))
                row[idColumn] = id;
            checks.Add(check);
            lastChange = DateTime.Now;
            string depid = (string)check["master"]["DEPID"];
            string message = new JObject(new JProperty("id", id), new JProperty("depid", check["master"]["DEPID"]), new JProperty("req", new JObject(
                new JProperty("PRINTCHECK", (int?)check["master"]["DIRTY"] == 0), new JProperty("DATA", new JObject(new JProperty("DETAILS", check["details"])))))).ToString();
            WebSocketSessionManager sessions = notifications.WebSocketServices["/check-notification"].Sessions;
            foreach (IWebSocketSession session in sessions.Sessions)
                if (((Notifications)session).Deps.Contains(depid))
                    sessions.SendTo(message, session.ID);
            return new JObject(new JProperty("id", id)).ToString();
        }
    }
}
