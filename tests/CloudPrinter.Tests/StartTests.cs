using System;
using System.IO;
using System.Text;
using Xunit;

namespace CloudPrinter.Tests
{
    public class StartTests : IClassFixture<Cloud>
    {
        /// <summary>
        /// Tenant, user code, password and service URL, one per line; the good-login test reads
        /// them back in this order.
        /// </summary>
        public const string Credentials = "demo\ncashier\nsecret\nhttp://127.0.0.1:5080\n";

        [Fact]
        public void StartWithNoServiceListeningLogsTheFailedLoginAndEnds()
        {
            // Nothing listens on port 5099, and the test expects the same message as for a wrong
            // password.
            using (Client client = new Client("demo\ncashier\nsecret\nhttp://127.0.0.1:5099\n"))
            {
                Assert.True(client.Exited(60), client.Log);
                Assert.Contains("Login failed because credentials was wrong", client.Log);
            }
        }

        [Fact]
        public void WrongPasswordIsLoggedAndEndsTheProgram()
        {
            using (Client client = new Client("demo\ncashier\nwrong\nhttp://127.0.0.1:5080\n"))
            {
                Assert.True(client.Exited(60), client.Log);
                Assert.Contains("Login failed because credentials was wrong", client.Log);
                Assert.DoesNotContain("departments loaded", client.Log);
            }
        }

        [Fact]
        public void PasswordEncryptionRoundTripsAsCredentialsStoresIt()
        {
            // The sample has non-ASCII letters and ©, the sign a stored password line starts with.
            string encrypted = ConsoleService.Encrypt("Şifre 1©");
            Assert.NotEqual("Şifre 1©", encrypted);
            Assert.Equal("Şifre 1©", ConsoleService.Decrypt(encrypted));
        }

        [Fact]
        public void GoodLoginStoresThePasswordEncryptedAndTheNextStartLogsIn()
        {
            using (Client client = new Client(Credentials))
            {
                client.WaitFor("Login credentials will be remembered..");
                client.Dispose();
                // The client is disposed first so the program has ended; the rewritten file is
                // read as UTF-16, though Client wrote the original with File.WriteAllText's
                // default UTF-8.
                string[] lines = File.ReadAllText(Path.Combine(client.Dir, "Credentials.txt"), Encoding.Unicode).Split('\n');
                Assert.Equal(new[] { "demo", "cashier" }, new[] { lines[0], lines[1] });
                Assert.StartsWith("©", lines[2]);
                Assert.Equal("secret", ConsoleService.Decrypt(lines[2].Substring(1)));
                Assert.Equal("http://127.0.0.1:5080", lines[3]);

                // Start reuses the same folder and its rewritten Credentials.txt.
                client.Start();
                client.WaitFor("departments loaded");
                Assert.DoesNotContain("Login failed", client.Log);
            }
        }

        [Fact]
        public void ResetFrxMovesAnExistingTemplateAsideWithATimeStamp()
        {
            // ResetFrx runs in this test process, so the report URL is set on this process's own
            // environment.
            Environment.SetEnvironmentVariable("CLOUDPRINTER_REPORTURL", Cloud.Url);
            string dir = Path.Combine(Path.GetTempPath(), "cloudprinter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "PosInvoice.frx"), "old");

            Assert.True(ConsoleService.Instance.ResetFrx(Path.Combine(dir, "PosInvoice.frx")));

            Assert.Equal(File.ReadAllText(Path.Combine(Cloud.Bin, "Reports", "PosInvoice.frx")), File.ReadAllText(Path.Combine(dir, "PosInvoice.frx")));
            string[] moved = Directory.GetFiles(dir, "PosInvoice2*.frx");
            // Exactly one aside copy must exist, and it must hold the old content.
            Assert.Single(moved);
            Assert.Equal("old", File.ReadAllText(moved[0]));
            Assert.False(ConsoleService.Instance.ResetFrx(Path.Combine(dir, "Missing.frx")));
        }
    }
}
