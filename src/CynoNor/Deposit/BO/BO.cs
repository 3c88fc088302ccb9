/*
 * Builds JSON text for location and transaction records and parses JSON result payloads back into
 * small objects. Location and Transaction write their JSON by string concatenation. Which optional
 * fields appear depends on null checks and, for Location, on a list of upper-case header names.
 * Both also write extra columns that are configured in the shared Variables singleton and carried
 * per instance in three parallel lists. Each isValid method runs all its checks and appends
 * failures to the inherited _oErrorList. ResultItem, ResultBatch and ResultPost read responses by
 * matching known keys case-insensitively and ignoring every other key.
 */
using PelbeTix.Commons.BO;
using log4net;
using log4net.Config;
using log4net.Repository;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelbeTix.CynoNor.Deposit.BO
{
    /// <summary>
    /// Pairs a display label with an identifier; both are plain strings set through the constructor
    /// or the setters, and nothing here checks them.
    /// </summary>
    public class TransactionType
    {
        public String Label { get; set; }
        public String Id { get; set; }

        public TransactionType() { }
        public TransactionType(String pLabel, String pId)
        {
            Label = pLabel;
            Id = pId;
        }
    }

    /// <summary>
    /// One article line of a transaction: Transaction.isValid rejects an empty Number or a negative
    /// Quantity (zero passes), and Transaction.toJson writes it as an ItemDefinition number plus a
    /// quantity.
    /// </summary>
    public class ItemDetail
    {
        public String Number { get; set; }
        public int Quantity { get; set; }

        public ItemDetail() { }

        public ItemDetail(string pNumber, int pQuantity)
        {
            Number = pNumber;
            Quantity = pQuantity;
        }
    }

    /// <summary>
    /// Outcome of one item from a result array; ResultBatch.parseJson fills its ResultItems list
    /// with these.
    /// </summary>
    class ResultItem
    {
        public String Number { get; set; }
        public bool Inserted { get; set; }
        public bool Updated { get; set; }
        public bool Failed { get; set; }
        public int Error { get; set; }
        public int Warning { get; set; }
        public String ResultMessage { get; set; }

        public ResultItem() { }

        /// <summary>
        /// Expects a JSON array of objects: JArray.Parse throws on any other top-level value, and
        /// the loop cast throws if an element is not an object. A key missing from an element
        /// leaves that property at its default (null, false or 0). An empty array returns an empty
        /// list.
        /// </summary>
        public static List<ResultItem> parseJson(String pJson)
        {
            List<ResultItem> lRISs = new List<ResultItem>();
            JArray array = JArray.Parse(pJson);
            foreach (JObject ris in array)
            {
                ResultItem item = new ResultItem();
                foreach (KeyValuePair<string, JToken> kvp in ris)
                {
                    string key = kvp.Key;
                    JToken content = kvp.Value;

                    if (String.Compare(key, "Number", true) == 0)
                    {
                        // The explicit string cast turns a JSON null into a null Number rather
                        // than throwing.
                        item.Number = (String)content;
                    }
                    else if (String.Compare(key, "Inserted", true) == 0)
                    {
                        // The bool casts have no guard, so a null or non-boolean flag throws out
                        // of parseJson and no list is returned.
                        item.Inserted = (bool)content;
                    }
                    else if (String.Compare(key, "Updated", true) == 0)
                    {
                        item.Updated = (bool)content;
                    }
                    else if (String.Compare(key, "Failed", true) == 0)
                    {
                        item.Failed = (bool)content;
                    }
                    else if (String.Compare(key, "Error", true) == 0)
                    {
                        // Unlike the flags, a null or non-numeric Error is caught and stored as 0,
                        // so one odd value does not stop the other items from being read.
                        try
                        {
                            item.Error = (int)content;
                        }
                        catch(Exception)
                        {
                            item.Error = 0;
                        }
                    }
                    else if (String.Compare(key, "Warning", true) == 0)
                    {
                        try
                        {
                            // Warning is taken from the first child of the token, so only a
                            // container sets it: [3] gives 3, while a bare number such as 3 has no
                            // children and leaves Warning at 0; a first child that cannot be cast
                            // to int is caught and stored as 0.
                            if (content.HasValues)
                                item.Warning = (int)content.First;
                        }
                        catch (Exception)
                        {
                            item.Warning = 0;
                        }
                    }
                    else if (String.Compare(key, "ResultMessage", true) == 0)
                    {
                        item.ResultMessage = (string)content;
                    }
                }
                // Each array element adds exactly one entry, in array order, even when it held
                // none of the known keys.
                lRISs.Add(item);
            }
            return lRISs;
        }
    }

    /// <summary>
    /// Summary of one processed batch together with the per-item results parsed from the same
    /// response.
    /// </summary>
    class ResultBatch
    {
        /// <summary>
        /// ResultItems starts as an empty list, so callers can iterate it even when the response
        /// has no ResultItems key.
        /// </summary>
        public ResultBatch()
        {
            NotFinished = false;
            ResultItems = new List<ResultItem>();
        }
        public String BatchGUID { get; set; }
        public bool NotFinished { get; set; }
        public bool HasErrors { get; set; }
        public bool HasWarnings { get; set; }
        public int ItemCount { get; set; }
        public List<ResultItem> ResultItems { get; set; }

        /// <summary>
        /// Expects a JSON object, whose keys are matched case-insensitively. BatchGUID and
        /// NotFinished are not read here and keep their constructor values (null and false).
        /// ItemCount is copied as given and is not compared with the number of parsed items.
        /// </summary>
        public static ResultBatch parseJson(String pJson)
        {
            ResultBatch rb = new ResultBatch();
            JObject parsed = JObject.Parse(pJson);
            foreach(KeyValuePair<string, JToken> kvp in parsed)
            {
                string key = kvp.Key;
                JToken content = kvp.Value;

                if (String.Compare(key, "HasErrors", true) == 0)
                {
                    rb.HasErrors = (bool)content;
                }
                else if (String.Compare(key, "HasWarnings", true) == 0)
                {
                    rb.HasWarnings = (bool)content;
                }
                else if (String.Compare(key, "ItemCount", true) == 0)
                {
                    rb.ItemCount = (int)content;
                }
                else if(String.Compare(key, "ResultItems", true) == 0)
                {
                    // The token is serialized back to text and parsed again by
                    // ResultItem.parseJson, which requires an array, so any other value under
                    // ResultItems throws.
                    rb.ResultItems = ResultItem.parseJson(content.ToString());
                }
            }
            return rb;
        }
    }

    /// <summary>
    /// Location record that isValid checks and toJson writes, carrying the extra configured columns
    /// alongside its fixed fields.
    /// </summary>
    public class Location : BaseWithProperties, IValidable
    {
        #region Values + Description off underlying code
        /// <summary>
        /// The numbers behind these enums are what toJson writes for type, languageId and
        /// balanceOperationMode, so changing a value changes the output.
        /// </summary>
        public enum BalanceOperationModeValues
        {
            NoRestriction = 0,
            ExchangeOnly = 10,
            BalanceRestriction = 20
        }
        public enum HierarchyLevelValues
        {
            HeadOffice = 1,
            BranchOffice = 2,
            Location = 3,
            SubLocation = 4,
        }
        public enum LanguageIdValues
        {
            Unknown = 0,
            Dutch = 1,
            English = 2,
            German = 3,
            Swedish = 4,
            Spanish = 5,
            French = 6,
            Norwegian = 7,
            Russian = 8,
        }
        public enum TypeValues
        {
            Unknown = 0,
            Customer = 1,
            Supplier = 2,
            Auction = 3,
            Carrier = 4,
            CompanyLocation = 5,
            Manufacturer = 6,
            ServiceCenter = 7,
            Retail = 8,
            RollingStock = 9,
            Administrative = 10,
            CrossDock = 11,
            Storage = 12,
        }
        #endregion Values + Fin Description du code sous-jacent

        #region standard
        /// <summary>
        /// Three parallel lists indexed alike: entry i's name comes from the configured location
        /// columns, and toJson writes it only when PresencesOfNewColumns[i] is true, using
        /// ValuesOfNewColumns[i]. Code that fills them must keep all three the same length.
        /// </summary>
        public List<String> NamesOfNewColumns;
        public List<String> ValuesOfNewColumns;
        public List<bool> PresencesOfNewColumns;
        #endregion

        #region Getters + Setters
        public string Number { get; set; }
        public string Name { get; set; }
        public TypeValues Type { get; set; }
        public string NameShort { get; set; }
        public string AddressLine { get; set; }
        public string PostalCode { get; set; }
        public string City { get; set; }
        public string StateOrProvince { get; set; }
        public string Country { get; set; }
        public string Telephone { get; set; }
        public string Mobile { get; set; }
        public string EmailAddress { get; set; }
        public string GlobalLocationNumber { get; set; }
        public string ChamberOfCommerceNumber { get; set; }
        public string VatNumber { get; set; }
        public string LegalEntityIdentifier { get; set; }
        /// <summary>
        /// The coordinates default to 0 and are written only when both GPS columns are in the
        /// header.
        /// </summary>
        public double GpsLatitude { get; set; }
        public double GpsLongitude { get; set; }
        public LanguageIdValues LanguageId { get; set; }
        public Int32 Geofence { get; set; }
        public BalanceOperationModeValues BalanceOperationMode { get; set; }
        /// <summary>
        /// Kept as text; toJson writes true only for exactly "1".
        /// </summary>
        public string IsEnabled { get; set; }
        /// <summary>
        /// Tags, ExternalNumbers and ExternalSources hold comma-separated lists that toJson splits.
        /// </summary>
        public string Tags { get; set; }
        public string WebsiteUrl { get; set; }
        public string LoadInstructions { get; set; }
        public string DeliverInstructions { get; set; }
        public string OpeningHours { get; set; }
        public string ExternalNumbers { get; set; }
        public string ExternalSources { get; set; }
        public bool Exists { get; set; }
        #endregion Fin Getters + Setters

        #region ctor
        /// <summary>
        /// Type starts as Unknown, which isValid rejects, so a caller must set it. The extra column
        /// names are copied from the shared Variables singleton at construction, so a Location only
        /// has the columns configured before it was created. Each of its values starts as "" and
        /// absent.
        /// </summary>
        public Location()
        {
            Type = TypeValues.Unknown;
            LanguageId = LanguageIdValues.Unknown;
            BalanceOperationMode = BalanceOperationModeValues.NoRestriction;

            NamesOfNewColumns = new List<string>();
            ValuesOfNewColumns = new List<string>();
            PresencesOfNewColumns = new List<bool>();

            for (int i = 0; i < Variables.getSingleton()._ListLocationNewColumns.Count; i++)
            {
                NamesOfNewColumns.Add(Variables.getSingleton()._ListLocationNewColumns[i]);
                ValuesOfNewColumns.Add("");
                PresencesOfNewColumns.Add(false);
            }
        }
        #endregion fin ctor

        #region parseJson
        /// <summary>
        /// Reads a JSON array but returns a single Location, applying every element in order to the
        /// same instance; for [{"number":"A"},{"number":"B"}], Number ends as "B". Only Number,
        /// Name and emailAddress are read, case-insensitively. An empty array returns a new
        /// Location with constructor defaults.
        /// </summary>
        public static Location parseJson(String pJson)
        {
            Location location = new Location();
            JArray array = JArray.Parse(pJson);
            foreach (JObject loc in array)
            {
                foreach (KeyValuePair<string, JToken> kvp in loc)
                {
                    string key = kvp.Key;
                    JToken content = kvp.Value;

                    if (String.Compare(key, "Number", true) == 0)
                    {
                        location.Number = (string)content;
                    }
                    else if (String.Compare(key, "Name", true) == 0)
                    {
                        location.Name = (string)content;
                    }
                    else if (String.Compare(key, "emailAddress", true) == 0)
                    {
                        location.EmailAddress = (string)content;
                    }
                }
            }
            return location;
        }
        #endregion fin parseJson

        #region isValid + toJson
        /// <summary>
        /// Requires Number, Name and a Type other than Unknown. Every check runs, so several errors
        /// can be reported at once. Each failure appends a key/message pair to the inherited
        /// _oErrorList, which is not cleared here.
        /// </summary>
        public override bool isValid()
        {
            bool toReturn = true;

            if (String.IsNullOrEmpty(Number))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("Number", "Number non renseigné"));
            }

            if (String.IsNullOrEmpty(Name))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("Name", "Name non renseigné"));
            }

            if (Type == TypeValues.Unknown)
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("Type", "Type non renseigné"));
            }

            return toReturn;
        }
        /// <summary>
        /// oHeader holds upper-case column names. A text field is written when the property is
        /// non-null or its column is listed; in the second case a null property is first set to ""
        /// on this instance. Name must not be null, since Replace is called on it unconditionally.
        /// Example: Number "L1", Name "Depot", Type Customer, an empty header and every other field
        /// null gives {\n\t"number" : "L1",\n\t"name" : "Depot",\n\t"type" : 1\n}.
        /// </summary>
        public String toJson(List<String> oHeader)
        {
            String localJson = "";

            localJson = "{\n";
            localJson += "\t\"number\" : \"" + Number + "\",\n";
            // Name and several later fields have double quotes and line feeds removed. number,
            // postalCode, city, country, telephone, mobile, emailAddress, globalLocationNumber,
            // chamberOfCommerceNumber and vatNumber are inserted as they are.
            localJson += "\t\"name\" : \"" + Name.Replace("\"", "").Replace("\n", "") + "\",\n";
            // Location type : 0 = Unknown, 1 = Customer, 2 = Supplier, 3 = Auction, 4 = Carrier, 5 = CompanyLocation, 6 = Manufacturer, 7 = ServiceCenter, 8 = Retail, 9 = RollingStock, 10 = Administrative, 11 = CrossDock, 12 = Storage
            localJson += "\t\"type\" : " + ((int)Type).ToString() + ",\n";
            // The single | evaluates both sides, with the same outcome as ||: either a value or
            // the listed column is enough to write the field.
            if (NameShort != null | oHeader.Contains("NAMESHORT"))
            {
                if (NameShort == null)
                {
                    NameShort = "";
                }
                localJson += "\t\"nameShort\" : \"" + NameShort.Replace("\"", "").Replace("\n", "") + "\",\n";
            }

            if (AddressLine != null | oHeader.Contains("ADDRESSLINE")) {
                if (AddressLine == null)
                {
                    AddressLine = "";
                }
                localJson += "\t\"addressLine\" : \"" + AddressLine.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            if (PostalCode != null | oHeader.Contains("POSTALCODE"))
            {
                if (PostalCode == null)
                {
                    PostalCode = "";
                }
                localJson += "\t\"postalCode\" : \"" + PostalCode + "\",\n";
            }
            if (City != null | oHeader.Contains("CITY"))
            {
                if (City == null)
                {
                    City = "";
                }
                localJson += "\t\"city\" : \"" + City + "\",\n";
            }

            if (StateOrProvince != null | oHeader.Contains("STATEORPROVINCE"))
            {
                if (StateOrProvince == null)
                {
                    StateOrProvince = "";
                }
                localJson += "\t\"stateOrProvince\" : \"" + StateOrProvince.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            if (Country != null | oHeader.Contains("COUNTRY"))
            {
                if (Country == null)
                {
                    Country = "";
                }
                localJson += "\t\"country\" : \"" + Country + "\",\n";
            }
            if (Telephone != null | oHeader.Contains("TELEPHONE"))
            {
                if (Telephone == null)
                {
                    Telephone = "";
                }
                localJson += "\t\"telephone\" : \"" + Telephone + "\",\n";
            }
            if (Mobile != null | oHeader.Contains("MOBILE"))
            {
                if (Mobile == null)
                {
                    Mobile = "";
                }
                localJson += "\t\"mobile\" : \"" + Mobile + "\",\n";
            }
            if (EmailAddress != null | oHeader.Contains("EMAILADDRESS"))
            {
                if (EmailAddress == null)
                {
                    EmailAddress = "";
                }
                localJson += "\t\"emailAddress\" : \"" + EmailAddress + "\",\n";
            }
            if (GlobalLocationNumber != null | oHeader.Contains("GLOBALLOCATIONNUMBER"))
            {
                if (GlobalLocationNumber == null)
                {
                    GlobalLocationNumber = "";
                }
                localJson += "\t\"globalLocationNumber\" : \"" + GlobalLocationNumber + "\",\n";
            }
            if (ChamberOfCommerceNumber != null | oHeader.Contains("CHAMBEROFCOMMERCENUMBER"))
            {
                if (ChamberOfCommerceNumber == null)
                {
                    ChamberOfCommerceNumber = "";
                }
                localJson += "\t\"chamberOfCommerceNumber\" : \"" + ChamberOfCommerceNumber + "\",\n";
            }
            if (VatNumber != null | oHeader.Contains("VATNUMBER"))
            {
                if (VatNumber == null)
                {
                    VatNumber = "";
                }
                localJson += "\t\"vatNumber\" : \"" + VatNumber + "\",\n";
            }
            if (LegalEntityIdentifier != null | oHeader.Contains("LEGALENTITYIDENTIFIER"))
            {
                if (LegalEntityIdentifier == null)
                {
                    LegalEntityIdentifier = "";
                }
                localJson += "\t\"legalEntityIdentifier\" : \"" + LegalEntityIdentifier.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            // GPS is sent only when both coordinate columns are present, with radius fixed at 0.
            // The coordinates are written in the invariant culture, with a '.' whatever the
            // current culture.
            if (oHeader.Contains("GPSLATITUDE") & oHeader.Contains("GPSLONGITUDE"))
            {
                localJson += "\t\"gps\" : {\n";
                localJson += "\t\t\"latitude\" : " + GpsLatitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\n";
                localJson += "\t\t\"longitude\" : " + GpsLongitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\n";
                localJson += "\t\t\"radius\" : 0,\n";
                localJson += "\t},\n";
            }
            // These three numeric fields have no null state, so only the header decides whether
            // they are written; an enum is written as its number, e.g. LanguageIdValues.French as
            // 6.
            if(oHeader.Contains("LANGUAGEID"))
                localJson += "\t\"languageId\" : " + ((int)LanguageId).ToString() + ",\n";
            if (oHeader.Contains("GEOFENCE"))
                localJson += "\t\"geofence\" : " + Geofence.ToString() + ",\n";
            if (oHeader.Contains("BALANCEOPERATIONMODE"))
                localJson += "\t\"balanceOperationMode\" : " + ((int)BalanceOperationMode).ToString() + ",\n";
            // Any text other than "1", including the "" substituted for null, is written as false.
            if (IsEnabled != null | oHeader.Contains("ISENABLED"))
            {
                if (IsEnabled == null)
                {
                    IsEnabled = "";
                }
                localJson += "\t\"isEnabled\" : " + (IsEnabled.Equals("1") ? "true" : "false") + ",\n";
            }
            // Unlike the plain text fields, an empty Tags string does not cause output by itself;
            // the TAGS column does. Entries are split on commas and empty entries are skipped, so
            // "a,b" gives two objects with tag values "a" and "b".
            if (!String.IsNullOrEmpty(Tags) | oHeader.Contains("TAGS")) {
                if (Tags == null) { Tags = ""; }
                localJson += "\t\"tags\" : [\n";
                string[] stringSeparators = new string[] { "," };
                string[] lTags = Tags.Split(stringSeparators, StringSplitOptions.None);
                for (int i = 0; i < lTags.Length; ++i) {
                    if (!String.IsNullOrEmpty(lTags[i])) {
                        localJson += "\t\t{\n";
                        localJson += "\t\t\t\"tag\" : \"" + lTags[i] + "\",\n";
                        localJson += "\t\t}";
                        if (i < lTags.Length - 1) { localJson += ","; }
                    }
                    localJson += "\n";
                }
                // The tags array ends with ",\n" like every other field, so the branch without
                // openingHours can trim that ending.
                localJson += "\t],\n";
            }
            if (WebsiteUrl != null | oHeader.Contains("WEBSITEURL"))
            {
                if (WebsiteUrl == null)
                {
                    WebsiteUrl = "";
                }
                localJson += "\t\"websiteUrl\" : \"" + WebsiteUrl.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            if (LoadInstructions != null | oHeader.Contains("LOADINSTRUCTIONS"))
            {
                if (LoadInstructions == null)
                {
                    LoadInstructions = "";
                }
                localJson += "\t\"loadInstructions\" : \"" + LoadInstructions.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            if (DeliverInstructions != null | oHeader.Contains("DELIVERINSTRUCTIONS"))
            {
                if (DeliverInstructions == null)
                {
                    DeliverInstructions = "";
                }
                localJson += "\t\"deliverInstructions\" : \"" + DeliverInstructions.Replace("\"", "").Replace("\n", "") + "\",\n";
            }
            if (OpeningHours != null | oHeader.Contains("OPENINGHOURS"))
            {
                if (OpeningHours == null)
                {
                    OpeningHours = "";
                }
                // openingHours is written with no trailing comma because it is the last fixed
                // field; everything appended after it starts with its own ",\n".
                localJson += "\t\"openingHours\" : \"" + OpeningHours.Replace("\"", "").Replace("\n", "") + "\"";
            }
            // Without openingHours, the trailing ",\n" of the last field is dropped instead.
            else localJson = localJson.Substring(0, localJson.Length - 2);
            //externalNumbers = [{"source" : "toto","number" : "titi"},{"source": "tutu","number" : "tata"}]
            if (!String.IsNullOrEmpty(ExternalNumbers) | oHeader.Contains("EXTERNALNUMBERS")) {
                // Numbers and sources are split on commas and paired by position; ExternalNumbers
                // "N1,N2" with ExternalSources "S1" gives one entry with source "S1" and number
                // "N1", and one with source "" and number "N2". A null ExternalSources means no
                // sources.
                if (ExternalNumbers == null) { ExternalNumbers = ""; }
                if (ExternalSources == null) { ExternalSources = ""; }
                localJson += ",\n";
                localJson += "\t\"externalNumbers\" : [\n";
                string[] stringSeparators = new string[] { "," };
                string[] lExternalNumbers = ExternalNumbers.Split(stringSeparators, StringSplitOptions.None);
                string[] lExternalSources = ExternalSources.Split(stringSeparators, StringSplitOptions.None);
                for (int i = 0; i < lExternalNumbers.Length; ++i) {
                    if (!String.IsNullOrEmpty(lExternalNumbers[i])) {
                        localJson += "\t\t{\n";
                        // A number with no source of its own is sent with an empty source.
                        localJson += "\t\t\t\"source\" : \"" + (i < lExternalSources.Length ? lExternalSources[i] : "") + "\",\n";
                        localJson += "\t\t\t\"number\" : \"" + lExternalNumbers[i] + "\",\n";
                        localJson += "\t\t}";
                        if (i < lExternalNumbers.Length - 1) { localJson += ","; }
                    }
                    localJson += "\n";
                }
                // The array closes without a comma; whatever follows adds its own separator.
                localJson += "\t]";
            }
            // Extra configured columns come last, each keyed by its lower-cased name, with double
            // quotes and line feeds removed from its value; entries not marked present are
            // skipped.
            for (int i = 0; i < NamesOfNewColumns.Count; i++)
            {
                if (PresencesOfNewColumns[i]) localJson += ",\n\t\"" + NamesOfNewColumns[i].ToLower() + "\" : \"" + ValuesOfNewColumns[i].Replace("\"", "").Replace("\n", "")+ "\"";
            }
            localJson += "\n}";
            return localJson;
        }
        #endregion
    }


    #region Transaction


    /// <summary>
    /// Transaction record with its item lines and extra configured columns, checked by isValid and
    /// written by toJson.
    /// </summary>
    public class Transaction : BaseWithProperties, IValidable
    {
        #region Values / Description of underlying Enum
        public enum TypeCodesValues
        {
            StartBalance = 0,
            ExternalStartBalance = 1,
            Correction = 5,
            Audit = 10,
            Transfer = 15,
            Agreement = 16,
            Scraps = 20,
            Damaged = 25,
            Lost = 30,
            Found = 35,
            Order = 50,
            Collection = 55,
            Declare = 60,
            Return = 65,
            ReturnDelivered = 67,
            InterDepotTransfer = 70,
            IntraDepotTransfer = 75,
            Exchange = 80,
            CrossDock = 85,
            Purchase = 90,
            Sale = 95,
            Unkonwn = 99,
        }

    /* StatusCode enum:
     * 0 = New
     * 5 = Planned
     * 10 = Declined
     * 11 = Shipped
     * 16 = Confirmed
     * 20 = Cancelled
     * 30 = InProgress
     * 33 = Executed
     * 35 = Processed
     */
        public enum StatusCodeValues
        {
            New = 0,
            Planned = 5,
            Declined = 10,
            Shipped = 11,
            Confirmed = 16,
            Cancelled = 20,
            InProgress = 30,
            Executed = 33,
            Processed = 35,
        }
        #endregion Values / Description of underlying Enum

        #region standard
        /// <summary>
        /// Same parallel-list layout as in Location, seeded from the configured transaction
        /// columns.
        /// </summary>
        public List<String> NamesOfNewColumns;
        public List<String> ValuesOfNewColumns;
        public List<bool> PresencesOfNewColumns;
        #endregion

        #region Getters + Setters
        /// <summary>
        /// StatusCode is written as its enum number. TypeCode is a plain int and is written as
        /// given, with no check against TypeCodesValues.
        /// </summary>
        public StatusCodeValues StatusCode { get; set; }
        public Int32 TypeCode { get; set; }
        public string TransactionNumber { get; set; }
        public string DocumentNumber { get; set; }
        public string ReferenceNumber { get; set; }
        /// <summary>
        /// Each side is named either by a location number or by an external source and number pair;
        /// toJson uses the number whenever it is not empty.
        /// </summary>
        public string FromLocationNumber { get; set; }
        public string FromLocation_ExternalSource { get; set; }
        public string FromLocation_ExternalNumber { get; set; }
        public string ToLocationNumber { get; set; }
        public string ToLocation_ExternalSource { get; set; }
        public string ToLocation_ExternalNumber { get; set; }
        /// <summary>
        /// DateTime.MinValue and MaxValue count as not set: isValid rejects them for
        /// DateTransaction, and toJson omits DateTransactionCounterpart when it holds either, which
        /// covers a property never assigned.
        /// </summary>
        public System.DateTime DateTransaction { get; set; }
        public System.DateTime DateTransactionCounterpart { get; set; }
        /// <summary>
        /// The constructor creates this list empty, so isValid and toJson can iterate it without a
        /// null check.
        /// </summary>
        public List<ItemDetail> TransactionItems { get; set; }
        public String Contractor { get; set; }
        public String Carrier { get; set; }
        public string LicensePlate { get; set; }
        public string TrailerNumber { get; set; }
        public string TransactionTripNumber { get; set; }
        public string DockNumber { get; set; }
        public string Area { get; set; }
        public string Notes { get; set; }
        public string InternalNotes { get; set; }
        #endregion

        #region ctor
        public Transaction()
        {
            TransactionItems = new List<Deposit.BO.ItemDetail>();
            NamesOfNewColumns = new List<string>();
            ValuesOfNewColumns = new List<string>();
            PresencesOfNewColumns = new List<bool>();
            // As in Location, the extra columns are copied from the shared Variables singleton
            // when the object is built.
            for (int i = 0; i < Variables.getSingleton()._ListTransactionNewColumns.Count; i++)
            {
                NamesOfNewColumns.Add(Variables.getSingleton()._ListTransactionNewColumns[i]);
                ValuesOfNewColumns.Add("");
                PresencesOfNewColumns.Add(false);
            }
        }
        #endregion fin ctor


        #region isValid + toJson
        /// <summary>
        /// Requires a TransactionNumber, a set date, both location numbers and valid items,
        /// appending one entry to the inherited _oErrorList per failure. The item checks run per
        /// item, so two items with an empty Number add two ArticleID entries. An empty item list
        /// passes.
        /// </summary>
        public override bool isValid()
        {
            bool toReturn = true;
            if (String.IsNullOrEmpty(TransactionNumber) && String.IsNullOrEmpty(TransactionNumber))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("RefTransac", "RefTransac non renseigné"));
            }

            if (DateTransaction == DateTime.MinValue || DateTransaction == DateTime.MaxValue)
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("DateTransac", "DateTransac non renseigné"));
            }

            if (String.IsNullOrEmpty(FromLocationNumber))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("SenderID", "SenderID ou DepotNumber non renseigné"));
            }

            if (String.IsNullOrEmpty(ToLocationNumber))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("CustomerID", "CustomerID ou DepotNumberCounterPart non renseigné"));
            }

            foreach (ItemDetail id in TransactionItems)
            {
                if (String.IsNullOrEmpty(id.Number))
                {
                    toReturn = false;
                    _oErrorList.Add(new KeyValuePair<String, String>("ArticleID", "ArticleID non renseigné"));
                }

                if (id.Quantity < 0)
                {
                    toReturn = false;
                    _oErrorList.Add(new KeyValuePair<String, String>("Quantity", "Quantity négative"));
                }
            }
            return toReturn;
        }

        /// <summary>
        /// Writes, in order: the two codes, the number, both locations, the dates, the optional
        /// text fields, contractor and carrier, the items, then the extra columns. Optional text
        /// fields appear only when non-null and have double quotes and line feeds removed.
        /// TransactionNumber, location numbers and item numbers are inserted as they are.
        /// </summary>
        public String toJson()
        {
            String localJson = "";

            localJson = "{\n";

            localJson += "\t\"StatusCode\" : " + ((int)StatusCode).ToString() + ",\n";
            localJson += "\t\"TypeCode\" : " + TypeCode.ToString() + ",\n";

            localJson += "\t\"TransactionNumber\" : \"" + TransactionNumber + "\",\n";
            localJson += "\t\"fromLocation\" : {\n";
            if (!String.IsNullOrEmpty(FromLocationNumber)) //pas d'internalLocation , c'est fromLocation
            {
                localJson += "\t\t\"Number\" : \"" + FromLocationNumber + "\"\n ";
            }
            else
            {
                // The external pair is used only when both source and number are non-empty;
                // otherwise fromLocation is written as an empty object.
                if (!String.IsNullOrEmpty(FromLocation_ExternalSource) && !String.IsNullOrEmpty(FromLocation_ExternalNumber))
                {
                    localJson += "\t\t\"externalNumbers\" : [\n";
                    localJson += "\t\t\t{\n";
                    localJson += "\t\t\t\t\"source\" : \"" + FromLocation_ExternalSource + "\",\n";
                    localJson += "\t\t\t\t\"number\" : \"" + FromLocation_ExternalNumber + "\"\n";
                    localJson += "\t\t\t} ]\n";
                }
            }

            localJson += "\t},\n";

            localJson += "\t\"toLocation\" : {\n";
            if (!String.IsNullOrEmpty(ToLocationNumber))
                localJson += "\t\t\"Number\" : \"" + ToLocationNumber + "\"\n ";
            else {
                // Same rule as for fromLocation: a number wins, then a complete external pair,
                // otherwise an empty object.
                if (!String.IsNullOrEmpty(ToLocation_ExternalSource) && !String.IsNullOrEmpty(ToLocation_ExternalNumber))
                {
                    localJson += "\t\t\"externalNumbers\" : [\n";
                    localJson += "\t\t\t{\n";
                    localJson += "\t\t\t\t\"source\" : \"" + ToLocation_ExternalSource + "\",\n";
                    localJson += "\t\t\t\t\"number\" : \"" + ToLocation_ExternalNumber + "\"\n";
                    localJson += "\t\t\t} ]\n";
                }
            }

            localJson += "\t},\n";

            // The "o" round-trip format keeps the DateTimeKind: a UTC value ends with Z, a local
            // one carries its offset, and an unspecified one has neither.
            localJson += "\t\"dateTransaction\" : \"" + DateTransaction.ToString("o") + "\",\n";
            if (DateTransactionCounterpart != DateTime.MinValue && DateTransactionCounterpart != DateTime.MaxValue)
            localJson += "\t\"DateTransactionCounterpart\" : \"" + DateTransactionCounterpart.ToString("o") + "\",\n";

            if (ReferenceNumber != null)
                localJson += "\t\"ReferenceNumber\" : \"" + ReferenceNumber.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (DocumentNumber != null)
                localJson += "\t\"DocumentNumber\" : \"" + DocumentNumber.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (Notes != null)
                localJson += "\t\"Notes\" : \"" + Notes.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (InternalNotes != null)
                localJson += "\t\"InternalNotes\" : \"" + InternalNotes.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (LicensePlate != null)
                localJson += "\t\"LicensePlate\" : \"" + LicensePlate.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (TrailerNumber != null)
                localJson += "\t\"TrailerNumber\" : \"" + TrailerNumber.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (TransactionTripNumber != null)
                localJson += "\t\"transactionTripNumber\" : \"" + TransactionTripNumber.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (DockNumber != null)
                localJson += "\t\"dockNumber\" : \"" + DockNumber.Replace("\"", "").Replace("\n", "") + "\",\n";
            if (Area != null)
                localJson += "\t\"area\" : \"" + Area.Replace("\"", "").Replace("\n", "") + "\",\n";

            // Contractor et Carrier noms obligatoires dans le JSON même si pas très intuitif à mon avis
            if(Contractor != null)
                localJson += "\t\"contractor\" : { \"number\" : \"" + Contractor.Replace("\"", "").Replace("\n", "") + "\", \"name\" : \"toto\" },\n";
            // Contractor and carrier are each written as an object holding the given number and a
            // fixed name value.
            if (Carrier != null)
                localJson += "\t\"carrier\" : { \"number\" : \"" + Carrier.Replace("\"", "").Replace("\n", "") + "\", \"name\" : \"toto\" },\n";
            // Every optional field above ends with ",\n", so the items array always follows a
            // separator.
            localJson += "\t\"transactionItems\": [ \n";
            String transacItems = "";
            foreach (ItemDetail id in TransactionItems)
            {
                // The separator goes before every item except the first, so two items are joined
                // by ",\n" and an empty list yields an empty array.
                if (!String.IsNullOrEmpty(transacItems)) transacItems += ",\n";
                transacItems += "\t\t{\n";
                transacItems += "\t\t\t\"ItemDefinition\": { \"number\": \"" + id.Number + "\" },\n";
                transacItems += "\t\t\t\"quantity\": " + id.Quantity.ToString() + "\n";
                transacItems += "\t\t}\n";
            }
            localJson += transacItems;
            localJson += "\t]";
            // Extra columns follow the items array, each preceded by ",\n" and keyed by its
            // lower-cased name; absent ones are skipped.
            for(int i = 0; i < NamesOfNewColumns.Count; i++)
            {
                if (PresencesOfNewColumns[i]) localJson += ",\n\t\"" + NamesOfNewColumns[i].ToLower() + "\" : \"" + ValuesOfNewColumns[i].Replace("\"", "").Replace("\n","") + "\"";
            }
            localJson += "\n}";
            return localJson;
        }
        #endregion
    }
    #endregion Transaction

    #region TransactionCSV
    /// <summary>
    /// Flat transaction row holding a single article and quantity, with each location side given in
    /// several alternative forms.
    /// </summary>
    public class TransactionCSV : BaseWithProperties, IValidable {
        public string StatusId { get; set; }
        public string TransactionType { get; set; }
        public string FlowDirection { get; set; }
        public string RefTransac { get; set; }
        public DateTime DateTransac { get; set; }
        public string TypeTransac { get; set; }
        public string SenderID { get; set; }
        public string CompanyID { get; set; }
        public string CustomerID { get; set; }
        public string ArticleID { get; set; }
        public Int32 Quantity { get; set; }
        public DateTime DateCounterPart { get; set; }
        public string DepotNumber { get; set; }
        public string DepotNumberCounterPart { get; set; }
        public string TransporterNumber { get; set; }
        public string NotesExternal { get; set; }
        public string NotesInternal { get; set; }
        public string DocumentNumber { get; set; }
        public string LicensePlate { get; set; }
        public string ContractorNumber { get; set; }
        public string CarrierNumber { get; set; }
        public string TransactionTripNumber { get; set; }
        public string DockNumber { get; set; }
        public string Area { get; set; }
        public string DepotExternalSource { get; set; }
        public string CompagnyID { get; set; }
        public string Carrier { get; set; }
        public string DepotExternalNumber { get; set; }
        public string DepotCounterPartExternalSource { get; set; }
        public string DepotCounterPartExternalNumber { get; set; }

        #region isValid

        /// <summary>
        /// Requires RefTransac, a date other than MinValue or MaxValue, an ArticleID and a
        /// non-negative Quantity, so zero passes. Each location side needs at least one non-empty
        /// reference among its number, depot number, external source or external number. For
        /// example, a row with only DepotExternalSource set passes the sender check even without
        /// DepotExternalNumber.
        /// </summary>
        public override bool isValid()
        {
            bool toReturn = true;

            if (String.IsNullOrEmpty(RefTransac))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("RefTransac", "RefTransac non renseigné"));
            }

            if (DateTransac == DateTime.MinValue || DateTransac == DateTime.MaxValue)
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("DateTransac", "DateTransac non renseigné"));
            }

            if (String.IsNullOrEmpty(SenderID) && String.IsNullOrEmpty(DepotNumber) &&
                String.IsNullOrEmpty(DepotExternalSource) && String.IsNullOrEmpty(DepotExternalNumber))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("SenderID", "SenderID ou DepotNumber non renseigné"));
            }
            
            if (String.IsNullOrEmpty(CustomerID) && String.IsNullOrEmpty(DepotNumberCounterPart) &&
                String.IsNullOrEmpty(DepotCounterPartExternalSource) && String.IsNullOrEmpty(DepotCounterPartExternalNumber))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("CustomerID", "CustomerID ou DepotNumberCounterPart non renseigné"));
            }

            if (String.IsNullOrEmpty(ArticleID))
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("ArticleID", "ArticleID non renseigné"));
            }

            if (Quantity < 0)
            {
                toReturn = false;
                _oErrorList.Add(new KeyValuePair<String, String>("Quantity", "Quantity négative"));
            }
            
            return toReturn;
        }
        #endregion

        #region ctor
        public TransactionCSV()
        {

        }
        #endregion fin ctor
    }
    #endregion TransactionCSV

    #region ResultPost
    /// <summary>
    /// Status reply read as text fields only.
    /// </summary>
    class ResultPost
    {
        public String Title { get; set; }
        public String Status { get; set; }
        public String Errors { get; set; }

        public ResultPost() { }

        /// <summary>
        /// Throws unless the text is a JSON object. Missing keys leave a property null, and other
        /// keys are ignored. Values go through ToString, so a string yields its text without
        /// quotes, while an object or array under errors yields its JSON text.
        /// </summary>
        public static ResultPost parseJson(String pJson)
        {
            ResultPost rp = new ResultPost();
            JObject parsed = JObject.Parse(pJson);
            foreach(KeyValuePair<string, JToken> kvp in parsed)
            {
                string key = kvp.Key;
                JToken content = kvp.Value;

                if (String.Compare(key, "title", true) == 0)
                {
                    rp.Title = content.ToString();
                }
                else if (String.Compare(key, "status", true) == 0)
                {
                    rp.Status = content.ToString();
                }
                else if (String.Compare(key, "errors", true) == 0)
                {
                    rp.Errors = content.ToString();
                }
            }
            return rp;
        }
    }
    #endregion ResultPost
}
