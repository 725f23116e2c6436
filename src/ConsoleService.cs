/*
 * Polls a cloud POS backend for pending print jobs and prints each check with FastReport templates
 * on local Windows printers. The singleton's constructor starts a never-ending thread that calls
 * getItems whenever SearchPrint and Enabled are set and the queue is empty, and stores each new
 * response in itemsQueue. Callers drive the rest through DoSync. On first use DoSync runs
 * initService, which reads credentials, logs in, downloads missing templates, caches departments
 * and opens a websocket. Each DoSync then runs timerElapsed, which takes the queued response,
 * prints every check on its invoice, check and order printers, reports printed checks back and
 * empties the queue. Websocket messages only set SearchPrint, which wakes the polling thread, and
 * all activity goes to an in-memory log that is mirrored to a file.
 */
using FastReport;
using FastReport.Export.Text;
using FastReport.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using WebSocketSharp;

namespace CloudPrinter
{
    /// <summary>
    /// State here is shared by the polling thread, websocket event callbacks and DoSync callers.
    /// initService, timerElapsed and getItems are marked Synchronized, so they lock on the instance
    /// and never run at the same time as each other.
    /// </summary>
    internal class ConsoleService
    {
        static ConcurrentDictionary<string, Stack<HttpWebRequest>> REQUESTS = new ConcurrentDictionary<string, Stack<HttpWebRequest>>();
        static List<HttpWebRequest> ITEMSREQUESTS = new List<HttpWebRequest>();
        /// <summary>
        /// Holds the x-notifytime header of the last print-list response plus one millisecond.
        /// getItems sends it as WaitAfter, so the backend's long poll only reports changes after
        /// that moment.
        /// </summary>
        static string xNotifyTime = "";
        /// <summary>
        /// post compares urlPostFix with this value to decide whether to capture the notify-time
        /// header, so getItems must pass exactly this string.
        /// </summary>
        static readonly string PRINTLISTPOSTFIX = "/Execute/SP_EASYPOS_PRINTLIST";
        private string POSVERSION = null;
        /// <summary>
        /// Column names used to read rows from the print list. login replaces them with a second
        /// set when the reported POSVERSION ends in "3.2", so every lookup goes through these
        /// fields rather than literals.
        /// </summary>
        private string C_FISCOUNTER = "FISCOUNTER";
        private string C_DIRTY = "DIRTY";
        private string C_COUNTER = "COUNTER";
        private string C_DEPKODU = "DEPKODU";
        private string C_FATURAKES = "FATURAKES";
        private string C_HYERI = "HYERI";
        private string C_GONDERILDI = "GONDERILDI";
        private string C_ADET = "ADET";

        /// <summary>
        /// Cleared by a failed login. It stops the polling thread from fetching and makes
        /// timerElapsed break out of the check loop.
        /// </summary>
        public bool Enabled = true;
        /// <summary>
        /// Set by websocket messages and cleared by initService after connecting and by
        /// timerElapsed after a batch, so the polling thread only fetches between a notification
        /// and the batch that follows it.
        /// </summary>
        public bool SearchPrint = false;
        private static ConsoleService _SingletonInstance = null;
        public static ConsoleService Instance
        {
            get
            {
                // Lazily creates the single instance. The constructor starts the polling thread
                // and enumerates printers, so the first access to Instance has those side effects.
                if (_SingletonInstance == null)
                    _SingletonInstance = new ConsoleService();

                return _SingletonInstance;
            }
        }
        public string tenantText;
        public string userText;
        public string passwordText;
        public bool shutDownWS = false;
        /// <summary>
        /// Directory of the executing assembly with a trailing slash. Credential and template paths
        /// are built by appending file names to it.
        /// </summary>
        private string BASEDIR;
        private string CREDENTIALSPATH;
        public string FRX_CHECK_ROLL_PATH;
        public string FRX_CHECK_SLIP_PATH;
        public string FRX_CHECK_A43C_PATH;
        public string FRX_CHECK_PATH;
        public string FRX_ORDER_PATH;
        public string FRX_INVOICE_PATH;
        
        public WebSocket ws;
        public string loginToken;
        public JArray departments;
        public int hotelid;

        /// <summary>
        /// Fifth line of the credentials file. The exact text "DOSPRINT" makes every print go
        /// through a plain-text export instead of the printer driver.
        /// </summary>
        public string DOSPRINT;
        /// <summary>
        /// Comma-terminated list of department IDs whose PRINTERSERVICEACTIVE flag is true.
        /// wsConnect turns the commas into repeated query parameters, and initService writes the
        /// value as the sixth credentials line.
        /// </summary>
        public string ServiceDepIDS;
        private string logs;
        private JObject tenancyObject;
        /// <summary>
        /// Only the polling thread enqueues, and only while the queue is empty, so the queue holds
        /// at most one response. timerElapsed peeks it and dequeues only after printing, which
        /// keeps the next fetch waiting until the current batch is done.
        /// </summary>
        private ConcurrentQueue<string> itemsQueue = new ConcurrentQueue<string>();
        private bool credentialsRead = false;
        private bool initCompleted = false;
        private DateTime LASTEXECUTION = DateTime.Parse("1900-01-01");
        /// <summary>
        /// DES key and IV shared by Encrypt and Decrypt. Changing either makes passwords already
        /// saved in the credentials file undecryptable.
        /// </summary>
        private static readonly byte[] key = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };
        private static readonly byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };
        private bool PRINTINGINPROGRESS = false;
        /// <summary>
        /// Index 0 is an empty placeholder added by the constructor, so a Count above 1 means at
        /// least one installed printer was found.
        /// </summary>
        public List<string> printers = new List<string>();
        /// <summary>
        /// Installed printer names as objects with a "name" property. They are sent to the backend
        /// in every print-list request.
        /// </summary>
        public JArray printersJArray = new JArray();
        /// <summary>
        /// Default endpoint. ReadCredentialsFromFile replaces it with the fourth credentials line
        /// when that line is not empty.
        /// </summary>
        private string ENDPOINTURL = "https://cloudprinter.printcloud.example";

        private bool FirstLogin = true;
        /// <summary>
        /// login skips the network call while this falls on the current UTC day. Resetting it to a
        /// past date forces the next login() to post again.
        /// </summary>
        private DateTime LastLogin = DateTime.Parse("2000-01-01");

        private ConsoleService()
        {

            // Polling loop. getItems blocks for up to the long-poll wait, and any exception is
            // logged so the loop keeps running.
            var th = new Thread(() =>
            {

                int last = 0;
                while (true)
                {
                    try
                    {
                        if ((SearchPrint) && Enabled && itemsQueue.Count == 0)
                        {
                            log("Searching for print jobs...*");
                            String xResult = getItems();
                            // A null result makes the comparison false. A response is queued only
                            // when the check-key column name appears after its first character, so
                            // an empty "[]" reply is ignored.
                            if (xResult?.IndexOf(C_FISCOUNTER) > 0)
                            {
                                // If the response text hashes the same as the last queued one, it
                                // is not queued again. This keeps an unchanged list from being
                                // printed a second time before the backend records the prints.
                                int hash = xResult.GetHashCode();
                                if (hash != last)
                                {
                                    itemsQueue.Enqueue(xResult);
                                    last = hash;
                                }
                            }
                        }
                    }
                    catch (Exception exx)
                    {
                        try { log(exx?.Message); } catch { }
                    }
                    finally
                    {
                        // The 100 ms pause also throttles the loop while SearchPrint is false or a
                        // batch is still queued.
                        try { Thread.Sleep(100); } catch { }
                    }
                }
            });
            th.Start();

            // Empty placeholder at index 0; timerElapsed relies on it when it tests Count > 1.
            printers.Add("");
            for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
            {
                string printerName = PrinterSettings.InstalledPrinters[i];
                JObject printerObject = new JObject();
                printerObject["name"] = printerName;
                printersJArray.Add(printerObject);
                printers.Add(printerName);
            }

            /* base direktorunu ayarla */
            string[] allpath = Assembly.GetExecutingAssembly().Location.Replace('\\', '/').Split('/');
            // Drops the file name but keeps an empty last element, so the join ends with a slash.
            // For example, "C:\app\cp.exe" becomes "C:/app/cp.exe", which splits to
            // ["C:","app",""] and joins to "C:/app/".
            allpath[allpath.Length - 1] = "";
            BASEDIR = String.Join("/", allpath);
            CREDENTIALSPATH = BASEDIR + "Credentials.txt";
            FRX_CHECK_ROLL_PATH = BASEDIR + "PosCheckRoll.frx";
            FRX_CHECK_SLIP_PATH = BASEDIR + "PosCheckSlip.frx";
            FRX_CHECK_A43C_PATH = BASEDIR + "PosCheckA43C.frx";
            FRX_CHECK_PATH = BASEDIR + "PosCheck.frx";
            FRX_ORDER_PATH = BASEDIR + "PosOrderRoll.frx";
            FRX_INVOICE_PATH = BASEDIR + "PosInvoice.frx";
            // When no credentials file sits next to the assembly, a copy from the all-users
            // profile folder is used. An existing local file is never overwritten.
            String allUsersCredentialsPath = Environment.GetEnvironmentVariable("ALLUSERSPROFILE") + "/Credentials.txt";
            if (!File.Exists(CREDENTIALSPATH) && File.Exists(allUsersCredentialsPath))
                File.Copy(allUsersCredentialsPath, CREDENTIALSPATH);
        }

        /// <summary>
        /// A non-empty Credentials.txt in the current directory wins over the assembly-folder path.
        /// If it is missing, ReadAllLines throws and the exception is swallowed.
        /// </summary>
        public void ReadCredentialsFromFile()
        {
            try
            {
                String p = Directory.GetCurrentDirectory() + "/Credentials.txt";
                if (File.ReadAllLines(p).Length > 0)
                    CREDENTIALSPATH = p;
            }
            catch (Exception) { }


            if (File.Exists(CREDENTIALSPATH))
            {
                // Lines are split on '\n', and CR, LF and spaces are stripped from each value, so
                // no field can contain a space. Missing lines give empty strings.
                string[] credentialLines = File.ReadAllText(CREDENTIALSPATH).Split('\n');
                tenantText = (credentialLines.FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                userText = (credentialLines.Skip(1).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                passwordText = (credentialLines.Skip(2).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                // A leading '©' marks a password saved by initService in DES and Base64 form. Text
                // without the mark is used as plain text, and invalid Base64 after the mark throws
                // out of this method.
                if (passwordText.Length > 0) if (passwordText.ToCharArray()[0] == '©') passwordText = Decrypt(passwordText.Substring(1));
                ENDPOINTURL = (credentialLines.Skip(3).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                if (string.IsNullOrEmpty(ENDPOINTURL))
                    ENDPOINTURL = "https://cloudprinter.printcloud.example";
                // The sixth line, ServiceDepIDS, is not read back here; cacheDepartments rebuilds
                // it from the department list.
                DOSPRINT = (credentialLines.Skip(4).FirstOrDefault() ?? "").Replace("\n", "").Replace("\r", "").Replace(" ", "");
                if (DOSPRINT == "DOSPRINT")
                {
                    log("****DOSPRINT Aktif****");
                }
            }
            // Set even when no file exists, so initService does not read again and logs in with
            // whatever values are in the fields.
            credentialsRead = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void initService()
        {

            if (initCompleted) return;
            if (!credentialsRead)
                ReadCredentialsFromFile();

            if (login())
            {
                // After a successful login the credentials file is rewritten in UTF-16 with the
                // password encrypted and '©'-prefixed. ServiceDepIDS at this point is still the
                // value from before this run's department load.
                File.WriteAllText(CREDENTIALSPATH, tenantText + "\n" + userText + "\n©" + Encrypt(passwordText) + "\n" + ENDPOINTURL + "\n" + DOSPRINT + "\n" + ServiceDepIDS, Encoding.Unicode);
                log("Login credentials will be remembered..");
            }
            else
                throw new Exception("Login failed, check credentials");


            // Templates are downloaded only when missing. An existing file is kept even if the
            // server has a newer one, and a failed download is only logged.
            if (File.Exists(FRX_CHECK_A43C_PATH)) log("PosCheckA43C.frx already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_A43C_PATH))
                log("PosCheckA43C.frx download failed !!");

            if (File.Exists(FRX_CHECK_ROLL_PATH)) log("PosCheckRoll.frx already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_ROLL_PATH))
                log("PosCheckRoll.frx download failed !!");

            if (File.Exists(FRX_CHECK_SLIP_PATH)) log("PosCheckSlip.frx  already exists so download skipped");
            else if (!ResetFrx(FRX_CHECK_SLIP_PATH))
                log("PosCheckSlip.frx download failed !!");

            if (File.Exists(FRX_INVOICE_PATH)) log("PosInvoice.frx already exists so download skipped");
            else if (!ResetFrx(FRX_INVOICE_PATH))
                log("PosInvoice.frx download failed !!");

            if (File.Exists(FRX_ORDER_PATH)) log("PosOrder.frx already exists so download skipped");
            else if (!ResetFrx(FRX_ORDER_PATH))
                log("PosOrder.frx download failed !!");

            cacheDepartments();
            // cacheDepartments swallows its own errors, so a null list is the only sign of
            // failure. Throwing here stops init before the websocket is opened.
            if (departments == null)
                throw new Exception("Departments could not be loaded");
            if (ws == null || !ws.IsAlive)
            {
                wsConnect();
                // Cleared after connecting, so no poll happens until a websocket message sets
                // SearchPrint.
                SearchPrint = false;
            }
            initCompleted = true;

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void timerElapsed()
        {

            // printers[0] is the empty placeholder, so this requires at least one real installed
            // printer.
            var printerReady = printers.Count > 1;
            if (!printerReady)
            {
                log("No connected printers were found, please check your computer");
                return;
            }

            // Substring test against the whole departments JSON text. Any installed printer name
            // appearing anywhere in it counts as a match.
            string departmentsjsonstring = departments.ToString();
            bool printerMatch = false;
            for (int j = 0; j < printers.Count; j++)
                if (printers[j].Length > 0)
                    if (departmentsjsonstring.Contains(printers[j]))
                        printerMatch = true;

            // Starts at 4 and rises to the highest N from 5 to 9 for which any department has
            // POSORDERPRINTER{N} set. For example, one department with POSORDERPRINTER7 gives 7,
            // so order printers 1 through 7 are tried.
            int maxORDERPRINTER = 4;
            //find orderprinter
            for (int i = 0; i < departments.Count(); i++)
                for (int j = maxORDERPRINTER; j < 10; j++)
                    if (!String.IsNullOrEmpty((string)departments[i]["POSORDERPRINTER" + j.ToString()]))
                        if (j > maxORDERPRINTER)
                            maxORDERPRINTER = j;

            if (!printerMatch)
            {
                log("Department printers are not defined in your computer");
                return;
            }
            string str = null;

            // login() also renews the token once per UTC day here. TryPeek leaves the response
            // queued, so the polling thread stays idle until the dequeue at the end of this
            // method.
            if (printerReady && (Enabled) && login() && itemsQueue.TryPeek(out str))
            {
                LASTEXECUTION = DateTime.UtcNow;
                if (str == null || str == "" || str == "[]") str = "[]";
                JArray items = null;

                try
                {
                    // A parse failure leaves items null. The guard below then skips printing, but
                    // the response is still dequeued.
                    items = JArray.Parse(str);
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                    log("items:");
                    log(str ?? "null");
                }

                try
                {
                    // Reads RELEASEDATE from the first row of the last result set. If it is later
                    // than Program.STARTTIME, the process exits with code 1, and a missing or
                    // malformed value is ignored.
                    var releaseDate = (DateTime)items.Last().First()["RELEASEDATE"];
                    if (releaseDate > Program.STARTTIME) Environment.Exit(1);
                }
                catch { }

                // Expected layout: result set 0 holds one master row per check, set 1 holds detail
                // lines and the optional set 2 holds payments, all linked by the check-key column.
                if ((items != null) && (items.Count() > 0) && (items[0].Count() > 0))
                {


                    // Each master row is printed on its own; an exception for one check is logged
                    // and the loop moves on to the next.
                    for (int i = 0; i < items[0].Count(); i++)
                    {
                        try
                        {
                            if (!Enabled)
                            {
                                break;
                            }
                            JArray checkMaster = new JArray();
                            checkMaster.Add(items[0][i]);

                            // Departments are matched by comparing ID and DEPID as strings. A
                            // check whose department is not in the cached list is logged and never
                            // marked printed.
                            JObject MyDepartment = null;
                            if (departments != null)
                                for (int j = 0; j < departments.Count(); j++)
                                    if ((string)departments[j]["ID"] == (string)checkMaster[0]["DEPID"])
                                    {
                                        MyDepartment = (JObject)departments[j];
                                        break;
                                    }

                            if (MyDepartment == null)
                            {
                                log(((int)checkMaster[0][C_FISCOUNTER]).ToString() + " records department could not be found, therefore it was skipped");
                            }
                            else
                            {
                                bool printed = false;

                                try
                                {
                                    // printerIndex -1 is the invoice printer, 0 is the check
                                    // printer and 1..maxORDERPRINTER are the department's order
                                    // printers. Empty printer names are skipped.
                                    for (int printerIndex = -1; printerIndex <= maxORDERPRINTER; printerIndex++)
                                    {
                                        // For the check printer, a per-check
                                        // CHECKPRINTER_SPOOLERNAME overrides the department's
                                        // POSCHECKPRINTER.
                                        string printername = (printerIndex == -1) ? (string)MyDepartment["POSINVOICEPRINTER"] :
                                            (printerIndex == 0) ? ((string)checkMaster[0]["CHECKPRINTER_SPOOLERNAME"] ?? (string)MyDepartment["POSCHECKPRINTER"]) : (string)MyDepartment["POSORDERPRINTER" + printerIndex.ToString()];
                                        if (string.IsNullOrEmpty(printername))
                                            continue;
                                        string customprinttext = (string)checkMaster[0]["CUSTOMPRINTTEXT"];
                                        // A check with CUSTOMPRINTTEXT sends that text only to the
                                        // check printer through PrintHelper. No template is used,
                                        // and the invoice and order printers are skipped.
                                        if (!string.IsNullOrEmpty(customprinttext))
                                        {
                                            if (printerIndex != 0)
                                                continue;
                                            using (PrintHelper printer = new PrintHelper(printername, customprinttext))
                                            {
                                                printer.Print();
                                            }
                                            printed = true;
                                        }
                                        else
                                        {
                                            if (!printers.Contains(printername))
                                            {
                                                log("Printer name (" + printername + ") was not defined in this operating system");
                                                continue;
                                            }
                                            // The invoice is printed only when the invoice flag is
                                            // exactly true.
                                            if (printerIndex == -1 && (bool?)checkMaster[0][C_FATURAKES] != true)
                                                continue;
                                            // The check is printed only when the DIRTY column is
                                            // exactly 0; a null value also skips it.
                                            if (printerIndex == 0 && (int?)checkMaster[0][C_DIRTY] != 0)
                                                continue;
                                            JArray detailOrders = new JArray();
                                            for (int i3 = 0; i3 < items[1].Count(); i3++)
                                                if ((int?)items[1][i3][C_FISCOUNTER] == (int?)checkMaster[0][C_FISCOUNTER])
                                                {
                                                    var itemDetail = items[1][i3];

                                                    // When the master row has a PERSONNO, the check
                                                    // printer receives only detail lines for that
                                                    // person.
                                                    if (printerIndex == 0 && (int?)checkMaster[0]["PERSONNO"] != null && (int?)itemDetail["PERSONNO"]
                                                       != (int?)checkMaster[0]["PERSONNO"]) continue;

                                                    string hyeri = (string)itemDetail[C_HYERI];
                                                    // The preparation-place column is a comma list of
                                                    // order-printer numbers. A non-empty value that
                                                    // contains none of "1".."9" is treated as "1". For
                                                    // example, "2,5" goes to order printers 2 and 5,
                                                    // while "0" or "A" goes to printer 1.
                                                    string[] hyeriOptions = hyeri?.Split(',') ?? new string[] { };
                                                    if ((!String.IsNullOrEmpty(hyeri)) &&
                                                        ((from _s in new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" } where hyeriOptions.Contains(_s) select _s).Count() == 0))
                                                    {
                                                        hyeri = "1";
                                                        hyeriOptions = new string[] { "1" };
                                                    }
                                                    // The invoice and check printers receive every
                                                    // matching line. An order printer receives only
                                                    // lines routed to its number that are not already
                                                    // flagged as sent.
                                                    if (printerIndex == -1 || printerIndex == 0)
                                                        detailOrders.Add(itemDetail);
                                                    else if (hyeriOptions.Contains(printerIndex.ToString()) && (bool?)itemDetail[C_GONDERILDI] != true)
                                                        detailOrders.Add(itemDetail);
                                                }

                                            // A printer with no lines for this check prints
                                            // nothing and does not set printed.
                                            if (detailOrders.Count() == 0)
                                                continue;

                                            JArray paymentDetails = new JArray();
                                            if (items.Count > 2)
                                                for (int i1 = 0; i1 < items[2].Count(); i1++)
                                                    if ((int?)items[2][i1][C_FISCOUNTER] == (int?)checkMaster[0][C_FISCOUNTER])
                                                        paymentDetails.Add(items[2][i1]);

                                            // When no payment rows exist, a single zero-amount row
                                            // is added, so the payments table always has at least
                                            // one row.
                                            if (paymentDetails.Count < 1)
                                                paymentDetails.Add(JObject.Parse(@"{ ""CHECKID"": 1, ""PAYMENT_DEPARTMENTNAME"":"""",""PAYMENT_CURCODE"":"""",""CURRENCYRATE"":1.0,""PAYMENT"":0.00,""PAYMENT_LOCAL"":0.00 }"));
                                            JObject datasets = new JObject();
                                            datasets["dataset1"] = checkMaster;
                                            datasets["dataset2"] = detailOrders;
                                            datasets["dataset3"] = paymentDetails;
                                            datasets["dataset4"] = new JArray();
                                            datasets["dataset5"] = new JArray();
                                            datasets["dataset6"] = new JArray();
                                            datasets["dataset7"] = new JArray();
                                            // Invoice tables come from JSON strings stored on the
                                            // master row. A parse error here throws to the catch
                                            // below, which ends the printer loop for this check.
                                            if (printerIndex == -1)
                                            {
                                                datasets["dataset5"] = JArray.Parse((string)checkMaster[0]["JSON_INVOICE"]);
                                                datasets["dataset6"] = JArray.Parse((string)checkMaster[0]["JSON_INVOICELINE"]);
                                                datasets["dataset7"] = JArray.Parse((string)checkMaster[0]["JSON_INVOICEVATGROUP"]);
                                            } 
                                            if (tenancyObject==null)
                                            {
                                                tenancyObject = new JObject();
                                                tenancyObject["HOTELID"] = 1;
                                                
                                            }
                                            ((JArray)datasets["dataset4"]).Add(tenancyObject);

                                            // Collects every column in details and payments that
                                            // holds a float in any row. Quantity values are first
                                            // forced to float, so the quantity column is always
                                            // collected.
                                            List<string> floatColumns = new List<string>();
                                            for (int datasetIndex = 2; datasetIndex <= 3; datasetIndex++)
                                                if (datasets["dataset" + datasetIndex.ToString()] != null)
                                                    for (int rowIndex = 0; rowIndex < datasets["dataset" + datasetIndex.ToString()].Count(); rowIndex++)
                                                    {
                                                        JToken row = datasets["dataset" + datasetIndex.ToString()][rowIndex];
                                                        foreach (JProperty property in row)
                                                        {
                                                            if (property.Name == C_ADET)
                                                                row[property.Name] = (float)row[property.Name];
                                                            if (row[property.Name].Type == JTokenType.Float)
                                                                if (!floatColumns.Contains(property.Name)) floatColumns.Add(property.Name);
                                                        }
                                                    }

                                            // Integer values in float columns are nudged by 1e-13,
                                            // so 3 becomes 3.0000000000001 and stays a Float
                                            // token. Json.NET's DataTable conversion takes column
                                            // types from the first row, so mixed integer and float
                                            // tokens could otherwise produce an integer column
                                            // that rejects later decimals.
                                            for (int rowIndex = 0; rowIndex < datasets["dataset2"].Count(); rowIndex++)
                                                foreach (string column in floatColumns)
                                                {
                                                    JToken value = datasets["dataset2"][rowIndex][column];
                                                    if (value != null && value.Type == JTokenType.Integer)
                                                        datasets["dataset2"][rowIndex][column] = 1e-13 + (int)datasets["dataset2"][rowIndex][column];
                                                }

                                            for (int rowIndex = 0; rowIndex < datasets["dataset3"].Count(); rowIndex++)
                                                foreach (string column in floatColumns)
                                                {
                                                    JToken value = datasets["dataset3"][rowIndex][column];
                                                    if (value != null && value.Type == JTokenType.Integer)
                                                        datasets["dataset3"][rowIndex][column] = 1e-13 + (int)datasets["dataset3"][rowIndex][column];
                                                }

                                            // Null properties are dropped before the JSON is
                                            // turned into a DataSet, so a column that is null in
                                            // every row of a table is absent from that table.
                                            string datasetsJson = Newtonsoft.Json.JsonConvert.SerializeObject(datasets, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
                                            Config.ReportSettings.ShowProgress = false;
                                            using (DataSet ds = Newtonsoft.Json.JsonConvert.DeserializeObject<DataSet>(datasetsJson))
                                            using (DataTable dt1 = ds.Tables["dataset1"])
                                            using (DataTable dt2 = ds.Tables["dataset2"])
                                            using (DataTable dt3 = ds.Tables["dataset3"])
                                            using (DataTable dt4 = ds.Tables["dataset4"])
                                            using (DataTable dt5 = ds.Tables["dataset5"])
                                            using (DataTable dt6 = ds.Tables["dataset6"])
                                            using (DataTable dt7 = ds.Tables["dataset7"])
                                                using (Report PosCheck = new Report())
                                                {

                                                    bool DOSMODE = (bool)checkMaster[0]["DOSMODE"];
                                                    var checkPrinterType = (int?)checkMaster[0]["POS_CHECKPRINTER_TYPE"];
                                                    // Order printers use the order template and the
                                                    // invoice printer uses the invoice template. The
                                                    // check template depends on the check's
                                                    // POS_CHECKPRINTER_TYPE: 3 selects A43C, 2 slip, 1
                                                    // roll, null falls back to FRX_CHECK_PATH as set by
                                                    // login, and any other value loads "unknown.frx".
                                                    PosCheck.Load((printerIndex != -1 && printerIndex != 0) ? FRX_ORDER_PATH : (printerIndex == 0 ? (checkPrinterType == null ? FRX_CHECK_PATH : checkPrinterType == 3 ? FRX_CHECK_A43C_PATH : checkPrinterType == 2 ? FRX_CHECK_SLIP_PATH : checkPrinterType == 1 ? FRX_CHECK_ROLL_PATH : "unknown.frx") : FRX_INVOICE_PATH));
                                                    // These registration names are the data-source names
                                                    // the .frx templates refer to. Invoice tables are
                                                    // registered only for the invoice printer.
                                                    PosCheck.RegisterData(dt1, "master");
                                                    PosCheck.RegisterData(dt2, "detail");
                                                    PosCheck.RegisterData(dt3, "payments");
                                                    PosCheck.RegisterData(dt4, "tenant");
                                                    if (printerIndex == -1)
                                                    {
                                                        PosCheck.RegisterData(dt5, "invoice");
                                                        PosCheck.RegisterData(dt6, "invoice_detail");
                                                        PosCheck.RegisterData(dt7, "invoice_vatgroup");
                                                    }
                                                    PosCheck.AutoFillDataSet = true;
                                                    PosCheck.Prepare();

                                                    // The text path is used when DOSPRINT is configured
                                                    // or the check itself asks for DOSMODE. The report
                                                    // is exported as text into memory and passed to
                                                    // TextExportPrint.PrintStream with the printer name.
                                                    if (DOSPRINT == "DOSPRINT" | DOSMODE)
                                                    {
                                                        using (MemoryStream ms = new MemoryStream())
                                                        {
                                                            ms.Position = 0;
                                                            ms.Flush();
                                                            TextExport textExport = new TextExport();
                                                            PosCheck.Export(textExport, ms);
                                                            log("DOS PRINT MemoryStream hazır");
                                                            TextExportPrint.PrintStream(printername, "ADISYON FIS", 1, ms);
                                                            ms.Close();
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Prints straight to the named printer with no
                                                        // dialog.
                                                        PosCheck.PrintSettings.Printer = printername;
                                                        PosCheck.PrintSettings.ShowDialog = false;
                                                        PosCheck.Print();
                                                    }
                                                    // One successful printer is enough to mark the whole
                                                    // check as printed. A later printer failing after
                                                    // this point still leads to markAsPrinted.
                                                    printed = true;
                                                }
                                        }
                                    }
                                }
                                catch (Exception _e)
                                {
                                    log(_e?.Message);
                                }
                                if (printed)
                                {
                                    // Reported once per check after all its printers were tried.
                                    // The check key is sent as its string value.
                                    markAsPrinted(loginToken, (string)checkMaster[0][C_FISCOUNTER]);
                                    log("Printed ID:" + (string)checkMaster[0][C_FISCOUNTER]);
                                }
                            }
                        }
                        catch (Exception _ex)
                        {
                            log(_ex?.Message);
                        }
                    }
                }
                // Clearing SearchPrint means no new fetch happens until the next websocket
                // notification.
                PRINTINGINPROGRESS = false;
                SearchPrint = false;
            }

            // Pings the websocket only when this call happens to run in a second divisible by 30,
            // and reconnects if the ping fails.
            int second = int.Parse(DateTime.Now.ToString("ss"));
            if (second % 30 == 0 && ws != null)
            {

                if (!ws.Ping())
                {
                    ws.Connect();
                }
                else
                {
                    log("Web Socket Ping...");
                }
            }

            // Removes the response peeked above only when one was peeked, which lets the polling
            // thread fetch again.
            if (str != null) itemsQueue.TryDequeue(out str);

        }

        /// <summary>
        /// Loads active, not deleted and not disabled departments with their printer columns in a
        /// single page of up to 9999 rows. On any error the previous list is kept.
        /// </summary>
        public void cacheDepartments()
        {
            try
            {

                string strDepartments = post(@"{
                ""Action"":""Select"",
                ""Select"":[""ID"",""DEPCODE"",""DEPARTMENTNAME"",""CODE"",""POSCHECKPRINTER"",""POSORDERPRINTER1"",""POSORDERPRINTER2"",""POSORDERPRINTER3"",""POSORDERPRINTER4"",""POSORDERPRINTER5"",""POSORDERPRINTER6"",""POSORDERPRINTER7"",""POSORDERPRINTER8"",""POSORDERPRINTER9"",""POSINVOICEPRINTER"",""PRINTERSERVICEACTIVE""],
                ""Object"":""HOTEL_DEPARTMENT"",
                ""Where"": [
                    { ""Column"":""CLOUDPRINTERACTIVE"", ""Operator"":""="" , ""Value"": 1 }, 
                    {""Column"":""ISDELETED"", ""Operator"":""="" , ""Value"": 0, ""IsNull"":0 },
                    {""Column"":""ISDISABLED"", ""Operator"":""="" , ""Value"": 0, ""IsNull"":0 }
                ],
                ""Paging"":{""Current"":1,""ItemsPerPage"":9999},
                ""LoginToken"":""" + loginToken + @"""}", "/Select/HOTEL_DEPARTMENT");
                JObject deps = JObject.Parse(strDepartments);
                if (deps == null) { return; }
                if (deps.Count == 0) { return; }
                // The first result set of the Select response becomes the department list used for
                // printer routing.
                departments = (JArray)deps["ResultSets"][0];
                log(departments.Count().ToString() + " departments loaded");
            }
            catch (Exception _exc)
            {
                log("GetDepartments>" + _exc.Message);
            }

            //PrinterServis için gerekli depidler
            if(departments != null && departments.Count() > 0)
            {
                ServiceDepIDS = "";

                for (int i = 0; i < departments.Count(); i++)
                {

                    log(departments[i]["DEPARTMENTNAME"]+" > "+departments[i]["PRINTERSERVICEACTIVE"]);
                    if (!string.IsNullOrEmpty((string)departments[i]["PRINTERSERVICEACTIVE"]) && (bool)departments[i]["PRINTERSERVICEACTIVE"])
                        ServiceDepIDS = ServiceDepIDS + (string)departments[i]["ID"] + ",";
                }
            }
        }

        /// <summary>
        /// Main entry for callers. It initializes on first use, processes at most one queued
        /// response and returns the full log buffer.
        /// </summary>
        public string DoSync()
        {
            if (!initCompleted) initService();
            timerElapsed();
            return logs;
        }

        public string GetLogs()
        {
            return logs;
        }

        public void ResetLogs()
        {
            logs = "";
        }

        /// <summary>
        /// The buffer is cleared once it passes 100000 characters. If it already ends with the same
        /// message, the last line is replaced with a fresh timestamp instead of adding a new one.
        /// For example, repeated "Searching for print jobs...*" stays as one line showing the
        /// latest time.
        /// </summary>
        public void log(string log)
        {
            if ((logs??"").Length > 100000) logs = "";
            if (logs == null) logs = "";
            string entry = "(" + DateTime.Now.ToString("HH:mm:ss") + ") " + log;
            if (log != null && logs.EndsWith(log))
            {
                var _logs = logs.Split('\n');
                _logs[_logs.Length - 1] = entry;
                logs = String.Join("\n", _logs);
            }
            else
            {
                logs = logs + "\n" + entry;
            }
            try
            {
                string logPath = Assembly.GetExecutingAssembly().Location + ".log.txt";
                // The whole buffer is rewritten to "<assembly path>.log.txt" on every call, and
                // write errors are ignored.
                File.WriteAllText(logPath, logs);
            }
            catch { }

            if (!string.IsNullOrEmpty(log)) Console.WriteLine(log);
        }

        /// <summary>
        /// Downloads a template by file name from the report server, trying the hotel-specific
        /// folder first and then the shared folder. It returns false when both requests fail.
        /// hotelid comes from login, so this must run after a successful login.
        /// </summary>
        public bool ResetFrx(string path)
        {
            string templateContent = null;
            string fileName = path.Replace('\\', '/').Split('/').Last();
            string reportUrl = Environment.GetEnvironmentVariable("CLOUDPRINTER_REPORTURL") ?? "https://report.printcloud.example";
            using (WebClient wc = new WebClient())
            {
                try
                {
                    templateContent = wc.DownloadString(reportUrl + "/Reports/" + Instance.hotelid.ToString() + "/" + fileName);
                }
                catch
                {
                    try
                    {
                        templateContent = wc.DownloadString(reportUrl + "/Reports/" + fileName);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            if (templateContent == null) { return false; }
            else
            {
                // An existing template is kept by renaming it with a yyyyMMddHHmm timestamp
                // inserted before the extension, and the download is then written in its place.
                if (File.Exists(path)) File.Move(path, path.Insert(path.LastIndexOf('.'), DateTime.Now.ToString("yyyyMMddHHmm")));
                File.WriteAllText(path, templateContent);
                return true;
            }

        }



        /// <summary>
        /// Tells the backend the check was printed. checkid is inserted unquoted into the JSON, so
        /// it must be numeric text.
        /// </summary>
        private void markAsPrinted(string loginToken, string checkid)
        {
            post(@"{
                ""Action"":""Execute"",
                ""Object"":""SP_EASYPOS_PRINTDONE"",
                ""Parameters"":{ ""FISCOUNTER"":" + checkid + @" },
                ""LoginToken"":""" + loginToken + @"""
            }", "/Execute/SP_EASYPOS_PRINTDONE");
        }

        /// <summary>
        /// Posts a JSON body to ENDPOINTURL plus the given suffix and returns the response text. A
        /// timeout returns "", an error response returns its body, and a WebException with no
        /// response returns null. Other exceptions propagate.
        /// </summary>
        public string post(string requestBody, string urlPostFix)
        {
            string responseText = null;
            if (ENDPOINTURL.StartsWith("https"))
            {
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                ServicePointManager.DefaultConnectionLimit = 9999;
                ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; };
            }
            HttpWebRequest request = (HttpWebRequest)(WebRequest.Create(ENDPOINTURL + urlPostFix));

            request.Host = (ENDPOINTURL.Replace("https://", "").Replace("http://", "")).Split('/')[0];
            request.AutomaticDecompression = DecompressionMethods.GZip;
            request.AllowAutoRedirect = true;
            request.MaximumAutomaticRedirections = Int32.MaxValue;
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Accept = "application/json";
            request.Timeout = Program.TIMEOUT;
            request.ReadWriteTimeout = Program.TIMEOUT;
            request.KeepAlive = false;
            // Origin and Referer are built from the hotelid returned by login, which is 0 before
            // the first successful login.
            string origin = "https://" + hotelid.ToString() + ".cloudprinter.printcloud.example";
            request.Headers["Origin"] = origin;
            request.Referer = origin;
            request.UserAgent = "CloudPrinter/" + Program.EXEVERSION;
            string xNotify = null;
            try
            {
                if (requestBody != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(requestBody);
                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Close();
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    xNotify = response.Headers["x-notifytime"];
                    using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        responseText = streamReader.ReadToEnd();
                    }
                    response.Close();
                }
            }
            catch (WebException e)
            {
                using (HttpWebResponse response = (HttpWebResponse)e?.Response)
                {
                    if (e?.Status == System.Net.WebExceptionStatus.Timeout)
                    {
                        return "";
                    }
                    if (response != null)
                    {
                        xNotify = response.Headers["x-notifytime"];
                        // A 401 resets LastLogin, so the next login() call posts credentials
                        // again, and the 5 second pause slows retries.
                        if (response?.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            LastLogin = DateTime.Parse("2000-01-01");
                            Thread.Sleep(5000);
                        }
                        using (var data = response?.GetResponseStream())
                        {
                            using (var reader = new StreamReader(data))
                            {
                                responseText = reader.ReadToEnd();
                            }
                        }
                        response.Close();
                    }
                }
            }
            request.Abort();
            // Only print-list calls update xNotifyTime. The added millisecond makes the next long
            // poll wait for changes strictly after the last notification.
            if (urlPostFix == PRINTLISTPOSTFIX && !String.IsNullOrEmpty(xNotify))
            {
                DateTime d = DateTime.Parse(xNotify);
                d = d.AddMilliseconds(1);
                xNotifyTime = d.ToString("yyyy-MM-dd HH:mm:ss.fff");
            }
            return responseText;
        }

        /// <summary>
        /// Succeeds without a request once per UTC day. Otherwise it posts credentials and stores
        /// the token, tenancy, hotelid and POS version. On failure it disables the service and sets
        /// Program.stopProgram.
        /// </summary>
        private bool login()
        {
            if (DateTime.UtcNow.Date == LastLogin.Date)
                return true;

            JObject data = new JObject();
            data["Action"] = "Login";
            data["Tenant"] = tenantText;
            data["Usercode"] = userText;
            data["Password"] = passwordText;
            string responseText = post(data.ToString(), "/Login");
            JObject resp = null;
            try { resp = JObject.Parse(responseText); } catch { };

            if (resp != null && (bool?)resp["Success"] == true)
            {
                LastLogin = DateTime.UtcNow;
                tenancyObject = (JObject)resp?["Tenancy"];
                POSVERSION = (string)tenancyObject?["POSVERSION"];
                loginToken = (string)resp["LoginToken"];
                // hotelid is read from the Tenancy object under the column named by TenantColumn,
                // and the cast throws if that value is missing.
                hotelid = (int)resp["Tenancy"][(string)resp["TenantColumn"]];
                if (FirstLogin)
                {
                    log("Pos version: " + (POSVERSION ?? "null"));
                    var printerType = (int?)tenancyObject?["POS_CHECKPRINTER_TYPE"];
                    log("Pos Check Printer:" + (printerType == 3 ? "A43C" : printerType == 2 ? "Slip" : "Roll"));
                    // Only on the first successful login, the default check template follows the
                    // tenancy's printer type: 3 selects A43C, 2 slip, and anything else roll.
                    FRX_CHECK_PATH = printerType == 3 ? FRX_CHECK_A43C_PATH : printerType == 2 ? FRX_CHECK_SLIP_PATH : FRX_CHECK_ROLL_PATH;
                    FirstLogin = false;
                }

                // For a POS version ending in "3.2", the column-name fields switch to the
                // alternative schema. The switch is never reversed within a run.
                if (POSVERSION?.EndsWith("3.2") ?? false)
                {
                    C_ADET = "QUANTITY";
                    C_COUNTER = "ID";
                    C_DEPKODU = "DEPCODE";
                    C_DIRTY = "DIRTY";
                    C_FATURAKES = "INVOICEREQUIRED";
                    C_FISCOUNTER = "CHECKID";
                    C_GONDERILDI = "ISSENT";
                    C_HYERI = "PRODUCT_PREPAREPLACE";
                }
                return true;
            }
            else
            {
                Enabled = false;
                Program.stopProgram = true;
                LastLogin = DateTime.Parse("2000-01-01");
                log("Login failed because credentials was wrong !!!!!!!!!!");
                log(responseText);
                return false;
            }

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private string getItems()
        {
            JObject data = new JObject();
            data["Action"] = "Execute";
            data["Object"] = "SP_EASYPOS_PRINTLIST";
            data["LoginToken"] = loginToken;
            if ((xNotifyTime??"").Length < 5)
                xNotifyTime = "1900-01-01";
            data["WaitMode"] = "1";
            data["WaitAfter"] = xNotifyTime;
            data["WaitFor"] = Program.TIMEOUT;
            data["Parameters"] = new JObject();
            data["Parameters"]["EXEVERSION"] = Program.EXEVERSION;
            data["Parameters"]["PRINTERS"] = printersJArray;
            data["Parameters"]["WEBSOCKET"] = "1";

            string responseText = post(data.ToString(), PRINTLISTPOSTFIX);
            return (Enabled && responseText != null) ? responseText : "[]";
        }

        /// <summary>
        /// Encodes text as UTF-16, encrypts it with DES using the shared key and IV, and returns
        /// Base64. initService stores this after a '©' marker.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (var des = DES.Create())
            using (ICryptoTransform encryptor = des.CreateEncryptor(key, iv))
            {
                byte[] encryptedData = encryptor.TransformFinalBlock(Encoding.Unicode.GetBytes(text), 0, Encoding.Unicode.GetBytes(text).Length);
                return Convert.ToBase64String(encryptedData);
            }
        }
        /// <summary>
        /// Inverse of Encrypt: decodes Base64, decrypts with DES and reads the bytes as UTF-16.
        /// Invalid input throws.
        /// </summary>
        public static string Decrypt(string text)
        {
            using (var des = DES.Create())
            using (ICryptoTransform decryptor = des.CreateDecryptor(key, iv))
            {
                byte[] decryptedMessageBytes = decryptor.TransformFinalBlock(Convert.FromBase64String(text), 0, Convert.FromBase64String(text).Length);
                return Encoding.Unicode.GetString(decryptedMessageBytes);
            }
        }

        /// <summary>
        /// Opens the notification socket only when departments are flagged for the printer service.
        /// The URL sends tenantText as hotelid and one deps parameter per ID. For example, "5,9,"
        /// becomes "&amp;deps=5&amp;deps=9&amp;deps=", and ServiceDepIDS keeps this rewritten form.
        /// </summary>
        public void wsConnect()
        {

            if (string.IsNullOrEmpty(ServiceDepIDS))
            {

                log("Taranacak departman yok. Departman tanımlarından Printer Servis Aktif işaretleyiniz.");

            }
            else
            {

                log(ServiceDepIDS + " Id li departmanlar taranacak...");
                ServiceDepIDS = ServiceDepIDS.Replace(",", "&deps=");
                ws = new WebSocket((Environment.GetEnvironmentVariable("CLOUDPRINTER_WSURL") ?? "wss://posws.printcloud.example") + "/check-notification?hotelid=" + tenantText + "&deps=" + ServiceDepIDS);
                ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                ws.OnMessage += Ws_OnMessage;
                ws.OnClose += Ws_OnClose;
                ws.OnOpen += Ws_OnOpen;
                ws.Connect();
                log("Web Socket Başlıyor.");
                if (ws.IsAlive)
                {
                    log("Web Socket Bağlandı.");
                }
            }

        }

        /// <summary>
        /// shutDownWS is raised during Close so Ws_OnClose does not reconnect the socket that is
        /// being closed on purpose.
        /// </summary>
        public void wsClose()
        {
            if (ws == null) return;
            shutDownWS = true;
            log("WS bağlantı kapanıyor..");
            ws.Close();
            shutDownWS = false;
        }

        private void Ws_OnOpen(object sender, EventArgs e)
        {
            log("WS bağlantı Açıldı");
        }

        /// <summary>
        /// Any close not started by wsClose triggers an immediate reconnect attempt on the same
        /// socket.
        /// </summary>
        private void Ws_OnClose(object sender, CloseEventArgs e)
        {
            log("WS bağlantı kapandı");
            if (!shutDownWS)
            {
                ws.Connect();
            }
        }

        /// <summary>
        /// The payload must contain id, depid, req.PRINTCHECK and req.DATA.DETAILS, or the handler
        /// throws. A check print or any order details set SearchPrint, which makes the polling
        /// thread fetch the print list.
        /// </summary>
        private void Ws_OnMessage(object sender, MessageEventArgs e)
        {
            JObject data = JObject.Parse(e.Data);
            if (data == null)
            {
                log("WS Data boş geldi.");
                return;
            }

            //Burada dinlenen datanın objesi arasinda id ve depid var ve req altinda da bs datalar var
            int id = (int)data["id"];
            int depid = (int)data["depid"];
            bool printCheck = (bool)data["req"]["PRINTCHECK"];
            if (printCheck)
            {
                log("CHECK YAZDIRILACAK");
                SearchPrint = true;
            }

            JArray detailOrders = (JArray)data["req"]["DATA"]["DETAILS"];
            if (detailOrders.Count > 0)
            {
                log("SİPARİŞ YAZDIRILACAK");
                SearchPrint = true;
            }

        }

    }
}
