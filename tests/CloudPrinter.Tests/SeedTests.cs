using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CloudPrinter.Tests
{
    // Each test starts the stand-in with its own seed or the program with its own Credentials.txt.
    public class SeedTests : IClassFixture<Cloud>
    {
        [Fact]
        public void Pos32RoutesOnTheEnglishColumns()
        {
            Cloud.Start(seed => seed["Tenancy"]["POSVERSION"] = "3.2");
            using (Client client = new Client(StartTests.Credentials))
            {
                client.WaitFor("WS bağlantı Açıldı");
                int id = Cloud.PostCheck(@"{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false,'INVOICEREQUIRED':true,'JSON_INVOICE':'[]','JSON_INVOICELINE':'[]','JSON_INVOICEVATGROUP':'[]'},
                    'details':[{'PRODUCTNAME':'Tost','QUANTITY':1,'PRODUCT_PREPAREPLACE':'2'},{'PRODUCTNAME':'Cay','QUANTITY':2,'PRODUCT_PREPAREPLACE':'2','ISSENT':true}]}");
                client.WaitFor("Printed ID:" + id);
                var printed = Cloud.Printouts();

                // Single holds because this Start gave a server with no checks.
                Assert.True((bool)Cloud.Checks().Single()["printed"]);
                Assert.Contains("CHECKID=" + id, printed["Cashier"]);
                Assert.Contains("Cay", printed["Cashier"]);
                // Both lines have place '2', but only the unsent Tost is expected on Bar; Cay
                // still prints on Cashier.
                Assert.Contains("Tost", printed["Bar"]);
                Assert.DoesNotContain("Cay", printed["Bar"]);
                Assert.Contains("PosInvoice", printed["Invoice"]);
            }
        }

        [Fact]
        public void ANewerReleaseEndsTheProgramWithExitCode1()
        {
            // RELEASEDATE is served with the print list; set a day ahead, the first check is
            // expected to end the program with code 1 before anything prints.
            Cloud.Start(seed => seed["RELEASEDATE"] = DateTime.Now.AddDays(1));
            using (Client client = new Client(StartTests.Credentials))
            {
                client.WaitFor("WS bağlantı Açıldı");
                Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false},'details':[{'PRODUCTNAME':'Pide','ADET':1}]}");
                Assert.True(client.Exited(60), client.Log);
                Assert.Equal(1, client.ExitCode);
                Assert.DoesNotContain("Printed ID:", client.Log);
            }
        }

        [Fact]
        public void DepartmentsThatFailToLoadAtStartAreLoadedAgainAndTheirChecksPrinted()
        {
            Cloud.Start(seed => seed.Remove("Departments"));
            using (Client client = new Client(StartTests.Credentials))
            {
                client.WaitFor("GetDepartments>");
                Cloud.Start();
                client.WaitFor("WS bağlantı Açıldı");
                int id = Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false},'details':[{'PRODUCTNAME':'Manti','ADET':1}]}");
                client.WaitFor("Printed ID:" + id);
            }
        }

        [Fact]
        public void WithNoPrinterServiceDepartmentTheHalfMinutePingIsSkipped()
        {
            // Every department gets PRINTERSERVICEACTIVE false, so none is watched.
            Cloud.Start(seed => { foreach (JObject dep in seed["Departments"]) dep["PRINTERSERVICEACTIVE"] = false; });
            using (Client client = new Client(StartTests.Credentials))
            {
                client.WaitFor("Taranacak departman yok.");
                // Sleeps to two seconds past the next half minute: at second 10 it waits 32 − 10 =
                // 22 s; at second 45, 45 % 30 = 15, it waits 17 s, reaching second 2 of the next
                // minute.
                System.Threading.Thread.Sleep((32 - DateTime.Now.Second % 30) * 1000);

                Assert.DoesNotContain("Object reference", client.Log);
            }
        }

        [Fact]
        public void DosPrintOnLineFivePrintsEveryReportAsText()
        {
            Cloud.Start();
            // Credentials ends with a newline after its four lines, so DOSPRINT lands on the
            // fifth.
            using (Client client = new Client(StartTests.Credentials + "DOSPRINT\n"))
            {
                client.WaitFor("WS bağlantı Açıldı");
                int id = Cloud.PostCheck("{'master':{'DEPID':1,'DIRTY':0,'DOSMODE':false},'details':[{'PRODUCTNAME':'Lahmacun','ADET':1}]}");
                client.WaitFor("Printed ID:" + id);

                Assert.Contains("****DOSPRINT Aktif****", client.Log);
                Assert.Contains("DOS PRINT MemoryStream hazır", client.Log);
                Assert.Contains("Lahmacun", Cloud.Printouts()["Cashier"]);
            }
        }
    }
}
