using System.IO;
using System.Linq;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace HttpTraceLinkApplication.Tests
{
    /// <summary>
    /// One test a job, through Program.Main as the program is started.
    /// </summary>
    public class JobTests : ServiceTest
    {
        /// <summary>
        /// Semicolon-separated deposit header, written at the top of both deposit files in
        /// prepareBatch.
        /// </summary>
        private const string cDepositHeader = "DepotNumber;DepotNumberCounterPart;RefTransac;DateTransac;ArticleID;Quantity";

        /// <summary>
        /// Sets a relative import folder and an archive path holding the &lt;senderid&gt;
        /// placeholder, then writes three files. good.csv has three lines that make two
        /// transactions: BL-1 with two items, and BL-2 with one item whose date is in another
        /// format. refused.csv has an empty RefTransac. notes.dat is not a deposit. Returns the
        /// import folder.
        /// </summary>
        private string prepareBatch()
        {
            _oVariables._Batch_ImportPath = "import";
            _oVariables._Batch_ArchivePath = "archive/<senderid>";
            writeFile("import/good.csv", "", cDepositHeader,
                "1001;2001;BL-1;01/12/2026;RCC;10",
                "1001;2001;BL-1;01/12/2026;MNT;20",
                "1001;2001;BL-2;2026-12-02;ETAGE;5");
            writeFile("import/refused.csv", cDepositHeader, "1001;2001;;01/12/2026;RCC;10");
            writeFile("import/notes.dat", "pas un dépôt");
            return _oVariables._Batch_ImportPath;
        }

        [Fact]
        public void Batch_posts_each_deposit_file_mails_the_report_and_archives_every_file()
        {
            addDepots();
            string sImport = prepareBatch();
            // The SMTP settings point at a free local port where SimpleSmtpServer listens, so the
            // report mails are caught there.
            int iSmtpPort = freePort();
            _oVariables._Smtp_Host = "127.0.0.1";
            _oVariables._Smtp_Port = iSmtpPort;

            using (SimpleSmtpServer oSmtp = SimpleSmtpServer.Start(iSmtpPort))
            {
                // The batch still gives 0 even though refused.csv fails.
                Assert.Equal(0, Program.Main(new string[0]));

                // Only good.csv gives transactions, keyed as sender, receiver and reference joined
                // by '_'. The test expects article codes RCC and MNT to arrive as item numbers
                // 1000 and 1001.
                Assert.Equal(2, _oServer.Transactions.Count);
                JArray aItems = (JArray)_oServer.Transactions["1001_2001_BL-1"]["transactionItems"];
                Assert.Equal(new[] { "1000:10", "1001:20" }, aItems.Select(o => o["ItemDefinition"]["number"] + ":" + o["quantity"]));
                Assert.Single((JArray)_oServer.Transactions["1001_2001_BL-2"]["transactionItems"]);

                SmtpMessage oSuccess = oSmtp.ReceivedEmail.Single(o => o.Subject.Contains("réussie"));
                Assert.Equal(new[] { "lille@example.com", "suivi@example.com" }, oSuccess.ToAddresses.Select(o => o.Address));
                SmtpMessage oFailure = oSmtp.ReceivedEmail.Single(o => o.Subject.Contains("ECHEC"));
                Assert.Contains("suivi@example.com", oFailure.ToAddresses.Select(o => o.Address));
                Assert.Contains("Ligne 2  : RefTransac non renseigné", oFailure.MessageParts[0].BodyData);
            }

            // Every file leaves the import folder, including notes.dat. good.csv lands under
            // archive/1001, so <senderid> is replaced by the sender number and no archived path
            // keeps the placeholder.
            Assert.Empty(Directory.GetFiles(sImport));
            Assert.True(File.Exists("archive/1001/good.csv"));
            string[] aArchived = Directory.GetFiles("archive", "*", SearchOption.AllDirectories);
            Assert.Equal(new[] { "good.csv", "notes.dat", "refused.csv" }, aArchived.Select(Path.GetFileName).OrderBy(s => s));
            Assert.DoesNotContain(aArchived, s => s.Contains("<senderid>"));
        }

        [Fact]
        public void Batch_leaves_every_file_in_place_when_the_service_does_not_answer()
        {
            addDepots();
            string sImport = prepareBatch();
            // With the listener closed every request fails. The batch still returns 0, but it
            // posts nothing, moves no file and creates no archive folder.
            _oServer.Stop();

            Assert.Equal(0, Program.Main(new string[0]));

            Assert.Empty(_oServer.Transactions);
            Assert.Equal(3, Directory.GetFiles(sImport).Length);
            Assert.False(Directory.Exists("archive"));
        }

        [Fact]
        public void Locations_from_a_csv_are_stored_with_their_fields_and_extra_column()
        {
            // The test expects the extra columns City and DepotRef as the lowercase fields city
            // and depotref. ExternalNumbers and ExternalSources become one externalNumbers entry
            // (source erp, number A1). Type names become numbers: CompanyLocation gives 5 and
            // customer gives 1.
            string sFile = writeFile("locations.csv", "",
                "Number;Name;Type;EmailAddress;City;DepotRef;ExternalNumbers;ExternalSources",
                "1001;Dépôt Lille;CompanyLocation;lille@example.com;Lille;DL-01;A1;erp",
                "2001;Magasin Arras;customer;arras@example.com;;;;");

            Assert.Equal(0, Program.Main(new[] { "locations", sFile }));

            Assert.Equal(2, _oServer.Locations.Count);
            JObject oLille = _oServer.Locations["1001"];
            Assert.Equal("Dépôt Lille", (string)oLille["name"]);
            Assert.Equal(5, (int)oLille["type"]);
            Assert.Equal("lille@example.com", (string)oLille["emailAddress"]);
            Assert.Equal("Lille", (string)oLille["city"]);
            Assert.Equal("DL-01", (string)oLille["depotref"]);
            Assert.Equal("erp", (string)oLille["externalNumbers"][0]["source"]);
            Assert.Equal("A1", (string)oLille["externalNumbers"][0]["number"]);
            Assert.Equal(1, (int)_oServer.Locations["2001"]["type"]);
        }

        [Fact]
        public void Locations_from_a_workbook_are_stored()
        {
            _oServer.PendingPolls = 2;
            Assert.Equal(0, Program.Main(new[] { "locations", data("locations.xlsx") }));

            Assert.Equal(new[] { "3001", "3002" }, _oServer.Locations.Keys.OrderBy(s => s));
            Assert.Equal("Entrepôt Douai", (string)_oServer.Locations["3001"]["name"]);
            Assert.Equal(12, (int)_oServer.Locations["3001"]["type"]);
            Assert.Equal("lens@example.com", (string)_oServer.Locations["3002"]["emailAddress"]);
        }

        [Fact]
        public void Deposit_sheet_of_version_11_03_posts_its_transactions_from_the_sender()
        {
            addDepots();
            _oServer.PendingPolls = 2;

            // The sender number from the command line becomes fromLocation. The date is expected
            // as round-trip ISO text and TypeCode as 150.
            Assert.Equal(0, Program.Main(new[] { "deposit", data("deposit-1103.xlsx"), "1001" }));

            Assert.Equal(2, _oServer.Transactions.Count);
            JObject oFirst = _oServer.Transactions["1001_2001_BL-10"];
            Assert.Equal("1001", (string)oFirst["fromLocation"]["Number"]);
            Assert.Equal("2001", (string)oFirst["toLocation"]["Number"]);
            Assert.Equal("2026-12-01T00:00:00.0000000", (string)oFirst["dateTransaction"]);
            Assert.Equal(150, (int)oFirst["TypeCode"]);
            Assert.Equal(new[] { "1000:12", "1001:6" }, ((JArray)oFirst["transactionItems"]).Select(o => o["ItemDefinition"]["number"] + ":" + o["quantity"]));
            JObject oSecond = _oServer.Transactions["1001_2001_BL-11"];
            Assert.Equal(new[] { "1002:3" }, ((JArray)oSecond["transactionItems"]).Select(o => o["ItemDefinition"]["number"] + ":" + o["quantity"]));
            Assert.Equal("Livraison du matin", (string)oSecond["Notes"]);
        }

        [Fact]
        public void Deposit_sheet_of_another_version_is_refused()
        {
            addDepots();

            // A sheet of another version gives exit code 1 and posts nothing. The refusal message
            // is still readable afterwards through the shared Deposit in _oVariables.
            Assert.Equal(1, Program.Main(new[] { "deposit", data("deposit-1002.xlsx"), "1001" }));

            Assert.Empty(_oServer.Transactions);
            Assert.Contains(_oVariables._Deposit.MessageList, o => o.Message == "Version du fichier non reconnu");
        }
    }
}
