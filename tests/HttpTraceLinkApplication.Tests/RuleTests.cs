/*
 * xUnit tests of the deposit library's entity reading and writing, its CSV and spreadsheet checks,
 * its JSON output, and its sending, mail and settings behaviour. Each test inherits from
 * ServiceTest, which gives it a freshly read settings singleton, a local TrackOnLineServer on a
 * free port and a temporary working folder. Tests that send data first seed the server's known
 * locations with addDepots or addLocation. They then write an input file with writeFile and load
 * it into the shared Deposit. Finally they check the numbered MessageList entries and what the
 * server received in its Transactions or Locations maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using My.Excel9.Interop;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using PelbeTix.CynoNor.Deposit.BO;
using PelbeTix.CynoNor.Deposit.BS;
using Xunit;
using BO = PelbeTix.CynoNor.Deposit.BO;

namespace HttpTraceLinkApplication.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests : ServiceTest
    {
        /// <summary>
        /// Turns the arguments into a List, the form that the header-and-row overload of load
        /// takes.
        /// </summary>
        private static List<string> list(params string[] aValues)
        {
            return aValues.ToList();
        }

        /// <summary>
        /// Builds a field-and-message pair in the shape of the entries in ErrorList, so that
        /// Assert.Contains can match an exact error.
        /// </summary>
        private static KeyValuePair<string, string> error(string sField, string sMessage)
        {
            return new KeyValuePair<string, string>(sField, sMessage);
        }

        #region Base, BaseWithProperties
        /// <summary>
        /// A small entity of the Commons, read and written through its fields.
        /// </summary>
        private class Crate : PelbeTix.Commons.BO.Base
        {
            public string Name;
            public int Qty;
            public DateTime Date;
        }

        /// <summary>
        /// Entities that hold a Crate: one through a field, the other through its properties.
        /// </summary>
        private class Stack : PelbeTix.Commons.BO.Base
        {
            public int Height;
            public Crate Crate;
        }

        private class Pallet : PelbeTix.Commons.BO.BaseWithProperties
        {
            public Crate Crate { get; set; }
            public List<Crate> Crates { get; set; }
        }

        [Fact]
        public void Xml_reads_back_what_toXml_writes_nested_entities_included_and_reports_an_element_that_names_no_field()
        {
            // The name holds <, > and &, so it only comes back equal if toXml writes text in a
            // form that loadXml reads back unchanged; the date must also round-trip exactly.
            Crate oCrate = new Crate { Name = "Caisse <bleue> & co", Qty = 12, Date = new DateTime(2026, 12, 13) };
            Crate oRead = new Crate();
            oRead.loadXml(oCrate.toXml());
            Assert.Empty(oRead.ErrorList);
            Assert.Equal(oCrate.Name, oRead.Name);
            Assert.Equal(oCrate.Qty, oRead.Qty);
            Assert.Equal(oCrate.Date, oRead.Date);

            System.Xml.XmlDocument oDocument = new System.Xml.XmlDocument();
            // The value sits in a CDATA section, so load must return its raw text, markup
            // characters included.
            oDocument.LoadXml("<LOCATION><Name><![CDATA[Dépôt <A> & co]]></Name></LOCATION>");
            BO.Location oLocation = new BO.Location();
            oLocation.load(oDocument.DocumentElement);
            Assert.Equal("Dépôt <A> & co", oLocation.Name);

            Crate oUnknown = new Crate();
            // Colour matches no field of Crate, yet Name is still read, and the error is keyed by
            // the element name.
            oUnknown.loadXml("<CRATE><Name>Caisse</Name><Colour>bleue</Colour></CRATE>");
            Assert.Equal("Caisse", oUnknown.Name);
            Assert.Contains(error("Colour", "Champ Colour absent, non traité !"), oUnknown.ErrorList);

            // A nested entity reads back, and an earlier error stays reported.
            Stack oStack = new Stack { Crate = new Crate() };
            // Height gets "haut", which is not an int, so load returns false; the nested CRATE
            // element still fills the Crate instance set beforehand.
            oDocument.LoadXml("<STACK><Height>haut</Height><CRATE><Name>Haut</Name></CRATE></STACK>");
            Assert.False(oStack.load(oDocument.DocumentElement));
            Assert.Equal("Haut", oStack.Crate.Name);

            Pallet oPallet = new Pallet { Crate = new Crate() };
            // Same case for the property-based base class: the unknown Colour element makes load
            // return false, while the nested CRATE is still read into Crate.
            oDocument.LoadXml("<PALLET><Colour>bleue</Colour><CRATE><Name>Haut</Name></CRATE></PALLET>");
            Assert.False(oPallet.load(oDocument.DocumentElement));
            Assert.Equal("Haut", oPallet.Crate.Name);

            // Nested entities and lists of them are written, the parse messages are not.
            oPallet.Crates = new List<Crate> { new Crate { Name = "Bas" } };
            string sXml = oPallet.toXml();
            Assert.Contains("<Name><![CDATA[Haut]]></Name>", sXml);
            Assert.Contains("<Name><![CDATA[Bas]]></Name>", sXml);
            // Colour was only recorded as a parse error, so it must not leak into the written XML.
            Assert.DoesNotContain("Colour", sXml);
        }

        [Fact]
        public void IsEmpty_looks_at_the_data_and_not_at_the_parse_messages()
        {
            Assert.True(new Stack().isEmpty());
            Assert.False(new Stack { Height = 2 }.isEmpty());
            Assert.True(new Pallet().isEmpty());
            // The nested Crate is itself empty, but a non-null entity property is enough to make
            // the holder count as not empty.
            Assert.False(new Pallet { Crate = new Crate() }.isEmpty());
        }

        [Fact]
        public void Load_reads_decimals_with_either_separator_and_an_enum_by_name_in_any_case()
        {
            BO.Location oLocation = new BO.Location();

            // Latitude uses a comma and longitude a dot, and the enum name has inverted case, so
            // this passes only if both separators and case-insensitive names are accepted.
            Assert.True(oLocation.load(list("Number", "Name", "Type", "GpsLatitude", "GpsLongitude"), list("1", "Dépôt", "cOMPANYlOCATION", "1,5", "2.5")));

            Assert.Equal(BO.Location.TypeValues.CompanyLocation, oLocation.Type);
            Assert.Equal(1.5, oLocation.GpsLatitude);
            Assert.Equal(2.5, oLocation.GpsLongitude);
        }

        [Fact]
        public void Load_refuses_an_unknown_enum_name_and_a_row_shorter_than_the_header()
        {
            BO.Location oUnknown = new BO.Location();
            // "Martian" is not a TypeValues name, so load returns false and records the error
            // under the column name.
            Assert.False(oUnknown.load(list("Number", "Name", "Type"), list("1", "Dépôt", "Martian")));
            Assert.Contains(error("Type", "Colonne Type n'est pas une valeur acceptée"), oUnknown.ErrorList);

            BO.Location oShort = new BO.Location();
            // The header has four columns but the row has three, so City has no value and is
            // reported instead of being read as empty.
            Assert.False(oShort.load(list("Number", "Name", "Type", "City"), list("1", "Dépôt", "Customer")));
            Assert.Contains(error("City", "Colonne City : valeur absente"), oShort.ErrorList);
        }

        [Fact]
        public void Load_reads_both_date_forms_and_refuses_any_other()
        {
            List<string> oHeader = list("RefTransac", "DepotNumber", "CustomerID", "ArticleID", "DateTransac", "DateCounterPart");
            TransactionCSV oLine = new TransactionCSV();
            // The first date carries a time of day; the expected value has none, so the time part
            // must be dropped.
            Assert.True(oLine.load(oHeader, list("R1", "1001", "C1", "RCC", "2026-12-01 10:30", "02/12/2026")));
            Assert.Equal(new DateTime(2026, 12, 1), oLine.DateTransac);
            Assert.Equal(new DateTime(2026, 12, 2), oLine.DateCounterPart);

            TransactionCSV oBad = new TransactionCSV();
            // Month-day-year with dashes matches neither accepted form, so DateTransac is refused.
            Assert.False(oBad.load(oHeader, list("R1", "1001", "C1", "RCC", "12-01-2026", "")));
            Assert.Contains(error("DateTransac", "Champ DateTransac : la date n'est pas au format JJ/MM/AAAA ou AAAA-MM-JJ"), oBad.ErrorList);
        }
        #endregion

        #region Deposit CSV
        [Fact]
        public void A_deposit_line_names_its_sender_and_counterpart_by_any_one_of_four_fields()
        {
            string[] aSender = { "SenderID", "DepotNumber", "DepotExternalSource", "DepotExternalNumber" };
            string[] aCounterpart = { "CustomerID", "DepotNumberCounterPart", "DepotCounterPartExternalSource", "DepotCounterPartExternalNumber" };
            // Pairs are taken by index: SenderID with CustomerID, DepotNumber with
            // DepotNumberCounterPart, and so on. Each single pair must be enough on its own, and
            // the field name is the assert message that shows which pair failed.
            for (int i = 0; i < aSender.Length; i++)
                Assert.True(new TransactionCSV().load(list("RefTransac", "DateTransac", "ArticleID", aSender[i], aCounterpart[i]), list("R1", "01/12/2026", "RCC", "x", "y")), aSender[i]);

            TransactionCSV oNone = new TransactionCSV();
            Assert.False(oNone.load(list("RefTransac", "DateTransac", "ArticleID"), list("R1", "01/12/2026", "RCC")));
            // With none of the eight fields present, exactly two errors are expected, keyed by the
            // first name of each group: sender, then counterpart.
            Assert.Equal(new[] { "SenderID", "CustomerID" }, oNone.ErrorList.Select(o => o.Key));
        }

        [Fact]
        public void Deposit_csv_refuses_an_unknown_column_and_a_line_with_the_wrong_field_count()
        {
            addDepots();
            // The header has eight columns. The first data row has seven fields; the second has
            // eight, since its trailing semicolon adds an empty last field.
            string sFile = writeFile("deposit.csv",
                "DepotNumber;DepotNumberCounterPart;RefTransac;DateTransac;ArticleID;Quantity;CodeChantier;Bogus",
                "1001;2001;R1;01/12/2026;RCC;1;CH-1",
                "1001;2001;R2;01/12/2026;RCC;1;CH-1;");

            Deposit oDeposit = _oVariables._Deposit;
            Assert.False(oDeposit.loadCsv(sFile));

            Assert.Equal(new[] { "1:Colonne BOGUS non reconnue", "2:Nb champs incorrects. Vérifiez qu'il n'y a pas de retours chariots intempestifs dans les zones de texte." },
                oDeposit.MessageList.Select(o => o.LineNr + ":" + o.Message));
            Assert.Equal(1, oDeposit.TransactionsCount);
        }

        [Fact]
        public void Deposit_csv_maps_status_type_and_article_codes_and_refuses_unknown_ones()
        {
            addDepots();
            string sFile = writeFile("deposit.csv",
                "DepotNumber;DepotNumberCounterPart;RefTransac;DateTransac;ArticleID;Quantity;StatusId;TransactionType;TypeTransac;CodeChantier",
                "1001;2001;T1;01/12/2026;RCC;1;Shipped;Return;;CH-1",
                "1001;2001;T2;01/12/2026;007;2;;enlevement;;",
                "1001;2001;T3;01/12/2026;MNT;3;;;R;",
                "1001;2001;T4;01/12/2026;XYZ;1;;;;",
                "1001;2001;T5;01/12/2026;RCC;1;bogus;;;",
                "1001;2001;T6;01/12/2026;RCC;1;;bogus;;");

            Deposit oDeposit = _oVariables._Deposit;
            // loadCsv returns false because some lines were refused, but the accepted lines stay
            // loaded and sendTransactions still succeeds with them.
            Assert.False(oDeposit.loadCsv(sFile));
            Assert.Equal(new[] { "5:ArticleID incorrect", "6:StatusId incorrect", "7:TransactionType 'bogus'incorrect" },
                oDeposit.MessageList.Select(o => o.LineNr + ":" + o.Message));
            Assert.True(oDeposit.sendTransactions());

            // Each key the server stores is sender number, counterpart number and reference joined
            // by underscores; only the three accepted lines arrive.
            Assert.Equal(new[] { "1001_2001_T1", "1001_2001_T2", "1001_2001_T3" }, _oServer.Transactions.Keys.OrderBy(s => s));
            JObject oT1 = _oServer.Transactions["1001_2001_T1"];
            Assert.Equal(new[] { 11, 65 }, new[] { (int)oT1["StatusCode"], (int)oT1["TypeCode"] });
            Assert.Equal("1000", (string)oT1["transactionItems"][0]["ItemDefinition"]["number"]);
            Assert.Equal("CH-1", (string)oT1["codechantier"]);
            JObject oT2 = _oServer.Transactions["1001_2001_T2"];
            Assert.Equal(new[] { 0, 120 }, new[] { (int)oT2["StatusCode"], (int)oT2["TypeCode"] });
            // Article "007" is expected to be sent as number "7", with its leading zeros gone.
            Assert.Equal("7", (string)oT2["transactionItems"][0]["ItemDefinition"]["number"]);
            JObject oT3 = _oServer.Transactions["1001_2001_T3"];
            Assert.Equal(150, (int)oT3["TypeCode"]);
            Assert.Equal("1001", (string)oT3["transactionItems"][0]["ItemDefinition"]["number"]);
        }
        #endregion

        #region Version 11.03
        [Fact]
        public void Sheet_lines_are_refused_past_each_column_limit_without_quantity_or_with_a_known_number()
        {
            Deposit oDeposit = new Deposit();
            oDeposit.SenderNumber = "1001";

            // Needs the spreadsheet application object and the workbook from the test data folder;
            // the SenderNumber is set by hand, since this Deposit is not the one from the
            // settings.
            Assert.False(oDeposit.loadXls(new ApplicationClass(), data("rules-1103.xlsx")));

            // A refused quantity leaves the line without any quantity as well.
            Assert.Equal(new[] { "10:Quantité CC Base incorrecte", "10:Aucune quantité renseignée", "11:Quantité CC Montant incorrecte", "11:Aucune quantité renseignée",
                "12:Quantité CC étage incorrecte", "12:Aucune quantité renseignée", "13:Aucune quantité renseignée", "14:Le No de transaction existe déjà" },
                oDeposit.MessageList.Select(o => o.LineNr + ":" + o.Message));
            // Of the sheet's rows, the five reported are refused and three remain as transactions.
            Assert.Equal(3, oDeposit.TransactionsCount);
        }

        [Fact]
        public void Sheet_dates_outside_the_offsets_are_refused_once_offsets_are_set()
        {
            Deposit oDeposit = new Deposit();
            oDeposit.SenderNumber = "1001";
            // The first sheet test reads the same workbook without offsets and lists no message
            // for rows 15 and 16. Setting both offsets is what makes those two rows be refused.
            oDeposit.RulesMinOffsetDate = -30;
            oDeposit.RulesMaxOffsetDate = 30;

            Assert.False(oDeposit.loadXls(new ApplicationClass(), data("rules-1103.xlsx")));

            Assert.Contains(oDeposit.MessageList, o => o.LineNr == 15 && o.Message == "DateExp trop ancienne");
            Assert.Contains(oDeposit.MessageList, o => o.LineNr == 16 && o.Message == "DateExp trop éloignée");
        }
        #endregion

        #region toJson
        [Fact]
        public void Location_json_writes_empty_header_columns_leaves_out_null_fields_and_adds_extra_columns()
        {
            BO.Location oLocation = new BO.Location();
            oLocation.Number = "1001";
            oLocation.Name = "Dépôt \"Lille\"";
            oLocation.Type = BO.Location.TypeValues.Customer;
            oLocation.ExternalNumbers = "A1,B2,C3";
            oLocation.ExternalSources = "erp,gln";
            oLocation.GpsLatitude = 50.5;
            oLocation.PresencesOfNewColumns[0] = true;
            oLocation.ValuesOfNewColumns[0] = "DL-01";

            // With a French culture the decimal separator is a comma, so the double read back from
            // gps.latitude passes only if toJson writes numbers independently of the culture.
            // ServiceTest restores the culture afterwards.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
            // CITY is in the header but unset, so it is expected as an empty string. TELEPHONE is
            // not in the header and is expected to be absent.
            JObject oJson = JObject.Parse(oLocation.toJson(list("NUMBER", "NAME", "TYPE", "CITY", "GPSLATITUDE", "GPSLONGITUDE")));

            // The double quotes in the name are expected to be removed rather than escaped.
            Assert.Equal("Dépôt Lille", (string)oJson["name"]);
            Assert.Equal("", (string)oJson["city"]);
            Assert.Null(oJson["telephone"]);
            // Extra column 0 comes from the DEPOTREF setting and is present, so it is written.
            // ZONE, column 1, is not marked present, so it is left out.
            Assert.Equal("DL-01", (string)oJson["depotref"]);
            Assert.Null(oJson["zone"]);
            // Three numbers but two sources: the third number is expected to be paired with an
            // empty source.
            Assert.Equal(new[] { "erp:A1", "gln:B2", ":C3" }, oJson["externalNumbers"].Select(o => o["source"] + ":" + o["number"]));
            Assert.Equal(50.5, (double)oJson["gps"]["latitude"]);
        }

        [Fact]
        public void Transaction_json_leaves_out_null_fields_keeps_empty_ones_and_adds_extra_columns()
        {
            Transaction oTransaction = new Transaction();
            oTransaction.TransactionNumber = "T1";
            oTransaction.FromLocation_ExternalSource = "lgi";
            oTransaction.FromLocation_ExternalNumber = "X9";
            oTransaction.ToLocationNumber = "2001";
            oTransaction.DateTransaction = new DateTime(2026, 12, 1);
            oTransaction.DocumentNumber = "";
            oTransaction.TransactionItems.Add(new ItemDetail("1000", 4));
            oTransaction.PresencesOfNewColumns[0] = true;
            oTransaction.ValuesOfNewColumns[0] = "CH-1";

            JObject oJson = JObject.Parse(oTransaction.toJson());

            // The sender is given only by external source and number, so no Number key is written
            // for it, while the receiver is written by Number.
            Assert.Null(oJson["fromLocation"]["Number"]);
            Assert.Equal("lgi:X9", oJson["fromLocation"]["externalNumbers"][0]["source"] + ":" + oJson["fromLocation"]["externalNumbers"][0]["number"]);
            Assert.Equal("2001", (string)oJson["toLocation"]["Number"]);
            // An empty string set on a field is kept in the JSON, whereas fields never set, such
            // as Notes, are left out.
            Assert.Equal("", (string)oJson["DocumentNumber"]);
            Assert.Null(oJson["Notes"]);
            Assert.Null(oJson["DateTransactionCounterpart"]);
            Assert.Equal(4, (int)oJson["transactionItems"][0]["quantity"]);
            Assert.Equal("CH-1", (string)oJson["codechantier"]);
        }
        #endregion

        #region Envoi
        [Fact]
        public void SendTransactions_posts_past_40_in_batches_and_names_each_refused_transaction()
        {
            addDepots();
            List<string> oLines = list("SenderID;DepotNumber;DepotNumberCounterPart;RefTransac;DateTransac;ArticleID;Quantity");
            // Forty-one valid lines, one more than 40, so sending needs more than one batch. These
            // lines leave SenderID empty and name the sender by DepotNumber.
            for (int i = 1; i <= 41; i++)
                oLines.Add(";1001;2001;R" + i + ";01/12/2026;RCC;1");
            // This last line names its sender only by SenderID X9, which the server does not know,
            // so it is the one transaction refused.
            oLines.Add("X9;;2001;R99;01/12/2026;RCC;1");
            Deposit oDeposit = _oVariables._Deposit;
            Assert.True(oDeposit.loadCsv(writeFile("deposit.csv", oLines.ToArray())));

            Assert.False(oDeposit.sendTransactions());

            Assert.Equal(41, _oServer.Transactions.Count);
            string sMessage = Assert.Single(oDeposit.MessageList).Message;
            // The refused transaction's name joins a prefix with the sender ID. The message begins
            // with a space and gives the server's error code and text.
            Assert.StartsWith(" Transaction n° lgiX9_2001_R99 : Erreur n° 9202 (TRANSACTION IMPORT LOCATION NOT FOUND)", sMessage);
        }

        /// <summary>
        /// Locations that the service refuses: a location file can't hold one, as the file's own
        /// checks keep it out.
        /// </summary>
        private class LocationFile : PelbeTix.CynoNor.Deposit.BS.Location
        {
            /// <summary>
            /// Sets the protected header and location map directly, skipping the file checks.
            /// ToDictionary throws on two locations with the same Number.
            /// </summary>
            public LocationFile(params BO.Location[] aLocations)
            {
                _oHeader = new List<string>();
                _oLocationList = aLocations.ToDictionary(o => o.Number);
            }
        }

        [Fact]
        public void SendLocations_names_each_location_that_the_service_refuses()
        {
            BO.Location oTyped = new BO.Location();
            oTyped.Number = "5001";
            oTyped.Name = "Dépôt";
            oTyped.Type = BO.Location.TypeValues.Customer;
            BO.Location oUntyped = new BO.Location();
            oUntyped.Number = "5002";
            oUntyped.Name = "Sans type";
            LocationFile oFile = new LocationFile(oTyped, oUntyped);

            // The location without a type is refused by the server with a required-field error, so
            // sendLocations returns false while the typed one is still stored.
            Assert.False(oFile.sendLocations());

            Assert.Equal(new[] { "5001" }, _oServer.Locations.Keys);
            string sMessage = Assert.Single(oFile.MessageList).Message;
            Assert.StartsWith(" Dépôt n° 5002 : Erreur n° 2007 (FIELD IS REQUIRED)", sMessage);
        }
        #endregion

        #region Mail, Variables
        [Fact]
        public void SendMail_skips_empty_parts_of_the_list_and_returns_false_when_no_address_is_left()
        {
            // A port free at the time of the call, used for a local SMTP server that records the
            // mail it receives.
            int iPort = freePort();
            using (SimpleSmtpServer oSmtp = SimpleSmtpServer.Start(iPort))
            {
                PelbeTix.Utils.Mail.Mail oMail = new PelbeTix.Utils.Mail.Mail();
                oMail.SmtpHost = "127.0.0.1";
                oMail.SmtpPort = iPort;

                // The list holds only spaces and separators, so no address is left and no mail is
                // sent; the single received mail below comes from the next call.
                Assert.False(oMail.sendMail("batch@example.com", " ; ;", "Sujet", "Corps"));
                // Empty parts between and after the semicolons are skipped, leaving two
                // recipients; the accented subject must arrive unchanged.
                Assert.True(oMail.sendMail("batch@example.com", "a@example.com;;b@example.com;", "Intégration", "Corps"));

                SmtpMessage oMessage = Assert.Single(oSmtp.ReceivedEmail);
                Assert.Equal(new[] { "a@example.com", "b@example.com" }, oMessage.ToAddresses.Select(o => o.Address));
                Assert.Equal("Intégration", oMessage.Subject);
            }
        }

        [Fact]
        public void Settings_are_read_with_upper_cased_columns_label_id_pairs_and_defaults_for_missing_keys()
        {
            // These values come from the test App.config. Extra column names are upper-cased, and
            // type entries are read as label-and-id pairs.
            Assert.Equal(new[] { "DEPOTREF", "ZONE" }, _oVariables._ListLocationNewColumns);
            Assert.Equal(new[] { "CODECHANTIER" }, _oVariables._ListTransactionNewColumns);
            Assert.Equal(new[] { "Retour=65", "Enlevement=120" }, _oVariables._ListTransactionTypes.Select(o => o.Label + "=" + o.Id));
            Assert.Equal(2525, _oVariables._Smtp_Port);
            Assert.True(_oVariables._Webservice_Debug);
            // Keys missing from the configuration are expected to give empty strings.
            Assert.Equal("", _oVariables._Smtp_Login);
            Assert.Equal("", _oVariables._Webservice_ApiKey);
        }

        [Fact]
        public void The_location_cache_remembers_a_miss_and_takes_a_null_number()
        {
            Deposit oDeposit = _oVariables._Deposit;
            // The first lookup misses. The location is then added on the server, but the second
            // lookup is expected to return the same empty result, so the miss must have been
            // remembered.
            Assert.Equal("", oDeposit.getDepotNameFromTrackOnLineNr("7001"));
            addLocation("7001", "Dépôt tardif", "tardif@example.com");

            Assert.Equal("", oDeposit.getDepotNameFromTrackOnLineNr("7001"));
            // Before any sender has been looked up successfully, the last sender email is expected
            // to be null.
            Assert.Null(oDeposit.getLastSenderEmail());
        }
        #endregion
    }
}
