using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CloudPrinter.Tests
{
    public class RunningPrinter : IDisposable
    {
        public readonly Cloud Cloud = new Cloud();
        public readonly Client Client = new Client(StartTests.Credentials);

        public RunningPrinter()
        {
            Client.WaitFor("WS bağlantı Açıldı");
        }

        public void Dispose()
        {
            // The client is stopped before the server it talks to.
            Client.Dispose();
            Cloud.Dispose();
        }
    }

    // One program, started as a user starts it, against the stand-in; each test posts its own checks as a POS terminal would.
    public class PrintingTests : IClassFixture<RunningPrinter>
    {
        readonly Client client;

        public PrintingTests(RunningPrinter printer)
        {
            client = printer.Client;
        }

        bool IsPrinted(int id)
        {
            return (bool)Cloud.Checks().First(c => (int)c["id"] == id)["printed"];
        }

        [Fact]
        public void MissingTemplatesAreDownloadedBesideTheExe()
        {
            foreach (string name in new[] { "PosCheckA43C", "PosCheckRoll", "PosCheckSlip", "PosInvoice", "PosOrderRoll" })
                Assert.Equal(File.ReadAllText(Path.Combine(Cloud.Bin, "Reports", name + ".frx")), File.ReadAllText(Path.Combine(client.Dir, name + ".frx")));
        }

        [Fact]
        public void OnlyPrinterServiceDepartmentsAreWatched()
        {
            client.WaitFor("2 departments loaded");
            client.WaitFor("Pool Bar > False");
            // The leading newline makes this match only at the start of a log line.
            client.WaitFor("\n1, Id li departmanlar taranacak...");
        }

        [Fact]
        public void CheckAndOrderLinesGoToTheirPrinters()
        {
            // DIRTY 0 becomes PRINTCHECK true in the notification. Expected routing by HYERI:
            // '1,2' on Kitchen and Bar, 'x' on Kitchen only, '2' on Bar only. Salad, the only line
            // with GONDERILDI true and a PERSONNO other than the master's, prints nowhere.
            int id = Cloud.PostCheck(@"{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false,'FATURAKES':false,'PERSONNO':2,'POS_CHECKPRINTER_TYPE':2},
                'details':[{'PRODUCTNAME':'Soup','ADET':1,'HYERI':'1,2','PERSONNO':2},{'PRODUCTNAME':'Salad','ADET':1,'HYERI':'1','GONDERILDI':true,'PERSONNO':1},
                    {'PRODUCTNAME':'Cola','ADET':2,'HYERI':'x','PERSONNO':2},{'PRODUCTNAME':'Wine','ADET':1,'HYERI':'2','PERSONNO':2}],
                'payments':[{'PAYMENT':20.5}]}");
            client.WaitFor("Printed ID:" + id);
            var printed = Cloud.Printouts();

            Assert.Contains("CHECK YAZDIRILACAK", client.Log);
            Assert.True(IsPrinted(id));
            Assert.Contains("PosCheckSlip", printed["Cashier"]);
            // The bool arrays map to Soup, Salad, Cola, Wine in order; Select turns each name into
            // whether the printer's text contains it.
            Assert.Equal(new[] { true, false, true, true }, new[] { "Soup", "Salad", "Cola", "Wine" }.Select(printed["Cashier"].Contains));
            Assert.Contains("PosOrderRoll", printed["Kitchen"]);
            Assert.Equal(new[] { true, false, true, false }, new[] { "Soup", "Salad", "Cola", "Wine" }.Select(printed["Kitchen"].Contains));
            Assert.Equal(new[] { true, false, false, true }, new[] { "Soup", "Salad", "Cola", "Wine" }.Select(printed["Bar"].Contains));
            Assert.DoesNotContain("Soup", printed["Invoice"]);
        }

        [Fact]
        public void InvoiceRequiredGoesToTheInvoicePrinterAndTheSpoolerNameOverTheCheckPrinter()
        {
            int id = Cloud.PostCheck(@"{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false,'FATURAKES':true,'CHECKPRINTER_SPOOLERNAME':'Bar',
                'JSON_INVOICE':'[{""INVOICENO"":""INV-77""}]','JSON_INVOICELINE':'[{""ITEM"":""Pasta""}]','JSON_INVOICEVATGROUP':'[{""VATRATE"":8}]'},
                'details':[{'PRODUCTNAME':'Pasta','ADET':1}]}");
            client.WaitFor("Printed ID:" + id);
            var printed = Cloud.Printouts();

            Assert.Contains("PosInvoice", printed["Invoice"]);
            Assert.Contains("invoice: INVOICENO=INV-77", printed["Invoice"]);
            Assert.Contains("invoice_detail: ITEM=Pasta", printed["Invoice"]);
            Assert.Contains("invoice_vatgroup: VATRATE=8", printed["Invoice"]);
            Assert.Contains("PosCheckRoll", printed["Bar"]);
            Assert.Contains("Pasta", printed["Bar"]);
            Assert.DoesNotContain("Pasta", printed["Cashier"] + printed["Kitchen"]);
        }

        [Fact]
        public void DosModeCheckIsPrintedAsTextAndADirtyCheckSkipsTheCheckPrinter()
        {
            int id = Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':1,'DOSMODE':true,'FATURAKES':false},'details':[{'PRODUCTNAME':'Kebab','ADET':1,'HYERI':'1'}]}");
            client.WaitFor("Printed ID:" + id);
            var printed = Cloud.Printouts();

            Assert.Contains("DOS PRINT MemoryStream hazır", client.Log);
            Assert.Contains("Kebab", printed["Kitchen"]);
            Assert.DoesNotContain("Kebab", printed["Cashier"]);
        }

        [Fact]
        public void CustomPrintTextIsPrintedOnceOnTheCheckPrinterAndMarkedPrinted()
        {
            // With no detail lines only the custom text can reach a printer, and the log must show
            // no printer-settings error.
            int id = Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false,'CUSTOMPRINTTEXT':'Table 5 is waiting'},'details':[]}");
            client.WaitFor("Printed ID:" + id);
            var printed = Cloud.Printouts();

            Assert.True(IsPrinted(id));
            Assert.Contains("Table 5 is waiting", printed["Cashier"]);
            Assert.DoesNotContain("Table 5 is waiting", printed["Kitchen"] + printed["Bar"] + printed["Invoice"]);
            Assert.DoesNotContain("Settings to access printer", client.Log);
        }

        [Fact]
        public void CheckOfAnUnknownDepartmentIsSkipped()
        {
            // The known check is posted second, so waiting for it to print also gives the DEPID 3
            // check time to be handled and skipped.
            int unknown = Cloud.PostCheck("{'master':{'DEPID':3,'DIRTY':0,'DOSMODE':false},'details':[{'PRODUCTNAME':'Baklava','ADET':1,'HYERI':'1'}]}");
            int known = Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false},'details':[{'PRODUCTNAME':'Ayran','ADET':1}]}");
            client.WaitFor("Printed ID:" + known);
            var printed = Cloud.Printouts();

            Assert.Contains(unknown + " records department could not be found, therefore it was skipped", client.Log);
            Assert.False(IsPrinted(unknown));
            Assert.DoesNotContain("Baklava", string.Concat(printed.Values));
            Assert.Contains("Ayran", printed["Cashier"]);
        }
    }
}
