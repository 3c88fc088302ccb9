/*
 * Wraps a REST service over HttpWebRequest to check that the host is reachable, look up a location
 * by number, and upload transactions or locations in batches. Location lookups check the Variables
 * singleton cache first and save both hits and misses back to it. Each post sends a JSON array and
 * reads a batch identifier from the reply. It then polls a matching result endpoint every three
 * seconds until the batch is finished, the service returns 204/404, or the poll limit is reached.
 * Every request goes through WebProxyConfigurator and reads the URL and ApiKey properties. Any
 * status that is not handled becomes a plain Exception with a French message.
 */
using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using log4net;

using PelbeTix.CynoNor.Deposit.BO;
using PelbeTix.Utils;

namespace PelbeTix.CynoNor.Deposit.BS {

    /// <summary>
    /// The only state kept between calls is URL, ApiKey and the error-code table filled by the
    /// constructor. Each method builds its own WebRequest, so calls do not share request objects.
    /// </summary>
    internal class TrackOnLine {

        // Endroit ou se trouve l'API REST TrackOnLine
        protected const String cURL = "https://api.trackonline.com/api/v1";
        // API Key qui attribue les roles à l'utilisateur tracé par les URLs
        protected const String cAPIKEY = "YOUR_API_KEY";
        
        /// <summary>
        /// Sent as the X-ApiKey header on every request except the isOnLine probe, which sends no
        /// key. It is read each time a request is built, so a new value applies to later calls on
        /// this instance.
        /// </summary>
        public String ApiKey { get; set; }
        /// <summary>
        /// Holds the base address with no trailing slash. Methods append paths such as "/location"
        /// or "/transaction/result/" directly, so a trailing slash here would double the separator.
        /// </summary>
        public String URL { get; set; }
        /// <summary>
        /// Returns the live dictionary, not a copy, so a caller that changes it changes it for
        /// every later reader of this instance. Nothing in this class reads it; callers look up a
        /// code themselves.
        /// </summary>
        public Dictionary<String, String> ErrorLabel { get { return _oTrackOnLineErrorCodeList; } }

        /// <summary>
        /// Keys are the codes as strings, so a lookup must use the exact digits: "2002" matches but
        /// "02002" does not. The field stays null until the constructor fills it.
        /// </summary>
        protected Dictionary<String, String> _oTrackOnLineErrorCodeList = null;

        /// <summary>
        /// Settings from the Variables singleton take precedence over the class constants. A null
        /// or empty setting falls back to the constant, one field at a time, so a configured URL
        /// can be paired with the default key.
        /// </summary>
        public TrackOnLine() {
            // The fallback applies when the configured value is null or empty. A value made only
            // of spaces counts as set and is used as given.
            if (!String.IsNullOrEmpty(Variables.getSingleton()._Webservice_Url)) URL = Variables.getSingleton()._Webservice_Url; else URL = cURL;
            // Only one trailing slash is removed: ".../v1/" becomes ".../v1", while ".../v1//"
            // still ends in a single slash.
            if (URL.EndsWith(@"/"))                                              URL = URL.Substring(0, URL.Length - 1);
            // The key has the same null-or-empty fallback as the URL, but it is not trimmed or
            // otherwise changed.
            if (!String.IsNullOrEmpty(Variables.getSingleton()._Webservice_ApiKey)) ApiKey = Variables.getSingleton()._Webservice_ApiKey; else ApiKey = cAPIKEY;

            // Dictionary.Add throws ArgumentException on a duplicate key, so adding a code that is
            // already present would make the constructor, and with it every instance, fail.
            _oTrackOnLineErrorCodeList = new Dictionary<String, String>();
            _oTrackOnLineErrorCodeList.Add("1006", "AUTH REFRESH TOKEN CREATION FAILED");
            _oTrackOnLineErrorCodeList.Add("1007", "AUTH REFRESH TOKEN REMOVAL FAILED");
            _oTrackOnLineErrorCodeList.Add("1008", "AUTH RESTORE USER CONTEXT FAILED");
            _oTrackOnLineErrorCodeList.Add("1009", "AUTH ADMINISTRATION LOCKED");
            _oTrackOnLineErrorCodeList.Add("1010", "ADMINISTRATION UNKNOWN");
            _oTrackOnLineErrorCodeList.Add("1020", "AUTH USER NOT INTERNAL");
            _oTrackOnLineErrorCodeList.Add("1101", "LIST ILLEGAL SORT FIELD");
            _oTrackOnLineErrorCodeList.Add("1102", "TOO MANY TAGS FILTERED");
            _oTrackOnLineErrorCodeList.Add("1103", "TOO MANY ROWS SELECTED");
            _oTrackOnLineErrorCodeList.Add("1104", "TOO MANY ROWS DESELECTED");
            _oTrackOnLineErrorCodeList.Add("1200", "LICENSE LIMITATION EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("1201", "LICENSE LIMITATION TRANSACTIONS ANNUAL EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("1202", "LICENSE LIMITATION TRANSACTIONS MONTHLY EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("1203", "LICENSE LIMITATION CONCURRENT LOGINS EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("1204", "LICENSE LIMITATION DOCUMENT SIZE EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("1205", "LICENSE LIMITATION ACTION NOT VALID FOR YOUR LICENSE");
            _oTrackOnLineErrorCodeList.Add("1522", "INVALID GLOBAL LOCATION NUMBER");
            _oTrackOnLineErrorCodeList.Add("1523", "LOCATION RESPONSIBLE USER SHOULD BE THE SAME AS PARENT");
            _oTrackOnLineErrorCodeList.Add("1524", "LOCATION NOT EXIST");
            _oTrackOnLineErrorCodeList.Add("1525", "ITEM DEFINITION LIMIT EXCEDEED");
            _oTrackOnLineErrorCodeList.Add("2001", "INVALID MODEL STATE");
            _oTrackOnLineErrorCodeList.Add("2002", "DUPLICATE NUMBER");
            _oTrackOnLineErrorCodeList.Add("2003", "DUPLICATE NAME");
            _oTrackOnLineErrorCodeList.Add("2004", "DUPLICATE REFERENCE NUMBER");
            _oTrackOnLineErrorCodeList.Add("2005", "ELEMENT IS READONLY");
            _oTrackOnLineErrorCodeList.Add("2006", "FIELD MAX LENGTH EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("2007", "FIELD IS REQUIRED");
            _oTrackOnLineErrorCodeList.Add("2008", "FIELD MIN LENGTH REQUIRED");
            _oTrackOnLineErrorCodeList.Add("2020", "CREATE FAILED");
            _oTrackOnLineErrorCodeList.Add("2022", "UPDATE FAILED");
            _oTrackOnLineErrorCodeList.Add("2100", "VALIDATION USER DUPLICATE USERNAME");
            _oTrackOnLineErrorCodeList.Add("2105", "VALIDATION USER DUPLICATE EMAIL");
            _oTrackOnLineErrorCodeList.Add("2106", "VALIDATION USER NOT ACTIVATED USERNAME NOT SET");
            _oTrackOnLineErrorCodeList.Add("2107", "VALIDATION USER ALREADY ACTIVATED");
            _oTrackOnLineErrorCodeList.Add("2110", "VALIDATION INVALID EMAIL");
            _oTrackOnLineErrorCodeList.Add("2111", "VALIDATION ATLEAST ONE USER BECOMES ORPHAN");
            _oTrackOnLineErrorCodeList.Add("2112", "VALIDATION THIS USER BECOMES ORPHAN");
            _oTrackOnLineErrorCodeList.Add("2113", "VALIDATION LAST USER IN READONLY GROUP");
            _oTrackOnLineErrorCodeList.Add("2114", "VALIDATION CANNOT DELETE ITSELF");
            _oTrackOnLineErrorCodeList.Add("2115", "VALIDATION CANNOT DELETE ADMIN USER");
            _oTrackOnLineErrorCodeList.Add("2116", "VALIDATION UNKNOWN USERPROFILE");
            _oTrackOnLineErrorCodeList.Add("2117", "VALIDATION USERGROUP IS REQUIRED");
            _oTrackOnLineErrorCodeList.Add("2118", "VALIDATION UNKNOWN USER");
            _oTrackOnLineErrorCodeList.Add("2200", "USER HAS NO VALID EMAIL");
            _oTrackOnLineErrorCodeList.Add("2205", "PASSWORD RECOVERY FAILURE");
            _oTrackOnLineErrorCodeList.Add("2210", "PASSWORD REQUEST EXPIRED");
            _oTrackOnLineErrorCodeList.Add("2215", "PASSWORD POLICY NOT MET");
            _oTrackOnLineErrorCodeList.Add("2216", "PASSWORD CHANGE EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("2217", "TOO MANY LOGINS");
            _oTrackOnLineErrorCodeList.Add("2218", "NOT ALLOWED TO REMOVE OWN ADMIN USER FROM ADMIN GROUP");
            _oTrackOnLineErrorCodeList.Add("2219", "CANNOT CHANGE ALL FIELDS FEDERATED USER");
            _oTrackOnLineErrorCodeList.Add("2220", "VALIDATION USERGROUP PERMISSION IS REQUIRED");
            _oTrackOnLineErrorCodeList.Add("2221", "CONFIRM EXISTING USER BY EMAIL");
            _oTrackOnLineErrorCodeList.Add("2222", "CANNOT CHANGE MULTI ADMINISTRATION USER");
            _oTrackOnLineErrorCodeList.Add("2223", "USER NOT ALLOWED TO CREATE LOCATION");
            _oTrackOnLineErrorCodeList.Add("2300", "ADMINISTRATION DUPLICATE NAME");
            _oTrackOnLineErrorCodeList.Add("2301", "ADMINISTRATION INVITATION ALREADY REDEEMED");
            _oTrackOnLineErrorCodeList.Add("2302", "ADMINISTRATION NOT CONFIRMED");
            _oTrackOnLineErrorCodeList.Add("2303", "ADMINISTRATION IS ALREADY CONFIRMED");
            _oTrackOnLineErrorCodeList.Add("2304", "ADMINISTRATION APIKEY STATUS INVALID");
            _oTrackOnLineErrorCodeList.Add("2305", "ADMINISTRATION NO DEPLOYMENT READY FOR LICENSE TYPE");
            _oTrackOnLineErrorCodeList.Add("2306", "ADMINISTRATION HAS SENT CONNECT TRANSACTIONS");
            _oTrackOnLineErrorCodeList.Add("2307", "ADMINISTRATION HAS RECEIVED CONNECT TRANSACTIONS");
            _oTrackOnLineErrorCodeList.Add("2308", "ADMINISTRATION DATA RESET INVALID FOR CONNECT");
            _oTrackOnLineErrorCodeList.Add("2508", "LOCATION PROFILE IS IN USE");
            _oTrackOnLineErrorCodeList.Add("2510", "LOCATION HIERARCHY LEVEL IS IN USE");
            _oTrackOnLineErrorCodeList.Add("2511", "LOCATION HIERARCHY LEVEL IS IN USE FOR TRANSACTIONS");
            _oTrackOnLineErrorCodeList.Add("2513", "LOCATION HIERARCHY LEVEL NOT ALLOWED");
            _oTrackOnLineErrorCodeList.Add("2515", "LOCATION HAS CHILD LOCATIONS");
            _oTrackOnLineErrorCodeList.Add("2516", "LOCATION IS PARTNER LOCATION");
            _oTrackOnLineErrorCodeList.Add("2517", "LOCATION AND PARENT CANNOT BOTH BE ATTACHED TO PARTNER");
            _oTrackOnLineErrorCodeList.Add("2520", "LOCATION IS NOT A COMPANY LOCATION");
            _oTrackOnLineErrorCodeList.Add("2521", "LOCATION IS MISSING GLOBAL LOCATION NUMBER");
            _oTrackOnLineErrorCodeList.Add("2522", "LOCATION HAS CHILD LOCATIONS IN USE");
            _oTrackOnLineErrorCodeList.Add("2523", "LOCATION MERGE HIERARCHY MISSMATCH");
            _oTrackOnLineErrorCodeList.Add("2524", "LOCATION MERGE LOCATION LOCATION DELETED OR ALREADY MERGED");
            _oTrackOnLineErrorCodeList.Add("2525", "LOCATION MERGE LOCATION LOCATIONS ARE THE SAME");
            _oTrackOnLineErrorCodeList.Add("2526", "PARTNER LOCATION IS IN USE");
            _oTrackOnLineErrorCodeList.Add("2527", "LOCATION BALANCE NOT ALLOWED");
            _oTrackOnLineErrorCodeList.Add("3300", "VALIDATION TRANSLATION DUPLICATE KEY");
            _oTrackOnLineErrorCodeList.Add("3401", "TRANSACTION NO ITEMS IN TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("3402", "TRANSACTION LOCATIONS ARE EQUAL");
            _oTrackOnLineErrorCodeList.Add("3403", "TRANSACTION DATES INVALID");
            _oTrackOnLineErrorCodeList.Add("3404", "TRANSACTION IS FINAL");
            _oTrackOnLineErrorCodeList.Add("3405", "TRANSACTION DOCUMENTNUMBER TYPE NOT UNIQUE");
            _oTrackOnLineErrorCodeList.Add("3406", "TRANSACTION BEFORE STARTBALANCE SINGLE");
            _oTrackOnLineErrorCodeList.Add("3407", "TRANSACTION BEFORE STARTBALANCE MULTIPLE");
            _oTrackOnLineErrorCodeList.Add("3408", "TRANSACTION TYPE NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("3409", "TRANSACTION STATUS NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("3410", "TRANSACTION NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("3411", "TRANSACTION IS READONLY");
            _oTrackOnLineErrorCodeList.Add("3412", "TRANSACTION CONTAINS NEGATIVE QUANTITY");
            _oTrackOnLineErrorCodeList.Add("3413", "TRANSACTION QUANTITY IS TOO BIG");
            _oTrackOnLineErrorCodeList.Add("3414", "Description");
            _oTrackOnLineErrorCodeList.Add("3415", "TRANSACTION DATE INVALID");
            _oTrackOnLineErrorCodeList.Add("3416", "TRANSACTION COUNTERPART DATE INVALID");
            _oTrackOnLineErrorCodeList.Add("3417", "TRANSACTION NOT ALLOWED ACTOR");
            _oTrackOnLineErrorCodeList.Add("3418", "TRANSACTION NOT ALLOWED LOCATION");
            _oTrackOnLineErrorCodeList.Add("3419", "TRANSACTION NOT ALLOWED TYPE");
            _oTrackOnLineErrorCodeList.Add("3420", "TRANSACTION ACTION ALREADY EXITS");
            _oTrackOnLineErrorCodeList.Add("3421", "TRANSACTION ACTION NOT ALLOWED");
            _oTrackOnLineErrorCodeList.Add("3422", "TRANSACTION FLOW NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("3423", "TRANSACTION FLOW NO DEFAULT STATUS FOUND");
            _oTrackOnLineErrorCodeList.Add("3424", "TRANSACTION IS ALREADY ASSIGNED");
            _oTrackOnLineErrorCodeList.Add("3425", "NOT ALLOWED TO ASSIGN EDITOR");
            _oTrackOnLineErrorCodeList.Add("3426", "NOT ALLOWED TO INLINE CREATE TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("3427", "NOT ALLOWED TO SET INTERNAL NOTES");
            _oTrackOnLineErrorCodeList.Add("3430", "QUANTITY BELOW MINIMUM FLOW OUT");
            _oTrackOnLineErrorCodeList.Add("3431", "QUANTITY EXCEEDS MAXIMUM FLOW OUT");
            _oTrackOnLineErrorCodeList.Add("3432", "QUANTITY BELOW MINIMUM FLOW IN");
            _oTrackOnLineErrorCodeList.Add("3433", "QUANTITY EXCEEDS MAXIMUM FLOW IN");
            _oTrackOnLineErrorCodeList.Add("3434", "TRANSACTION STATUS NOT ALLOWED BY FLOWS");
            _oTrackOnLineErrorCodeList.Add("3435", "TRANSACTION STATUS NOT ALLOWED BY FLOW CHANGEREASONS");
            _oTrackOnLineErrorCodeList.Add("3436", "TRANSACTION PROCESS LEAST TWO STATUS");
            _oTrackOnLineErrorCodeList.Add("3437", "TRANSACTION NOT VALID");
            _oTrackOnLineErrorCodeList.Add("3438", "TRANSACTION NOT VALID WITH ITEMS AND PACKAGING LABELS");
            _oTrackOnLineErrorCodeList.Add("3439", "TRANSACTION WAS SKIPPED IMPORT CONFIG");
            _oTrackOnLineErrorCodeList.Add("3440", "TRANSACTION ACTION REQUIRED SIGNATURE MISSING");
            _oTrackOnLineErrorCodeList.Add("3441", "NOT ALLOWED TO INLINE UPDATE TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("3442", "TRANSACTION CANNOT BE CORRECTED");
            _oTrackOnLineErrorCodeList.Add("3475", "TRANSACTION REQUEST IS STILL IN REVIEW");
            _oTrackOnLineErrorCodeList.Add("3500", "LOCATION IS USED");
            _oTrackOnLineErrorCodeList.Add("3501", "LOCATION HAS NO BALANCE");
            _oTrackOnLineErrorCodeList.Add("3502", "LOCATION STARTBALANCEDATE AFTER FIRST TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("3503", "DUPLICATE ITEM IN STARTBALANCE");
            _oTrackOnLineErrorCodeList.Add("3504", "LOCATION MERGE TRANSACTION EXISTS WITH SAME LOCATION");
            _oTrackOnLineErrorCodeList.Add("3505", "LOCATION MERGE LOCATIONTYPE MISSMATCH");
            _oTrackOnLineErrorCodeList.Add("3506", "LOCATION MERGE NOT VALIDATED");
            _oTrackOnLineErrorCodeList.Add("3507", "LOCATION MERGE NO SUGGESTED LOCATIONS FOUND");
            _oTrackOnLineErrorCodeList.Add("3508", "LOCATION MERGE DUPLICATE LOCATION HAS CHILD LOCATIONS");
            _oTrackOnLineErrorCodeList.Add("3509", "LOCATION MERGE LOCATION IS PARTNERLOCATION");
            _oTrackOnLineErrorCodeList.Add("3510", "ITEMDEFINITION IS USED");
            _oTrackOnLineErrorCodeList.Add("3511", "ITEMDEFINITION HAS ITEMS LINKED TO IT");
            _oTrackOnLineErrorCodeList.Add("3512", "ITEMDEFINITION IS USED IN UNPROCESSED TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("3513", "ITEMDEFINITION IS USED IN UNPROCESSED AUDIT");
            _oTrackOnLineErrorCodeList.Add("3515", "ITEMDEFINITION GS1CODE IS NOT VALID");
            _oTrackOnLineErrorCodeList.Add("3516", "OLD AND NEW ITEM CONDITION CANNOT BE EQUAL");
            _oTrackOnLineErrorCodeList.Add("3520", "CONFIGURATION IS USED IN LOCATION PROFILE");
            _oTrackOnLineErrorCodeList.Add("3521", "CONFIGURATION IS USED IN TRANSACTION FORM");
            _oTrackOnLineErrorCodeList.Add("3530", "LOCATIONAUDIT ITEM EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3531", "LOCATIONAUDIT MEMBER EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3532", "LOCATIONAUDIT RESULT EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3533", "LOCATIONAUDIT READONLY EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3534", "LOCATIONAUDIT FUTUREDATE EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3535", "LOCATIONAUDIT ITEM USED BY COUNTER EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("3550", "PARTNER ACTIVE LOCATION MISSING");
            _oTrackOnLineErrorCodeList.Add("3555", "PARTNER HAS NO ACTIVE INBOX");
            _oTrackOnLineErrorCodeList.Add("3560", "ITEM PACKAGING ITEM DEFINITION NOT IN ITEM CONFIGURATION");
            _oTrackOnLineErrorCodeList.Add("3600", "ITEMDEVICE IS ATTACHED TO OTHER ITEM");
            _oTrackOnLineErrorCodeList.Add("3601", "ITEMDEVICE IS ATTACHED TO OTHER ADMINISTRATION");
            _oTrackOnLineErrorCodeList.Add("3602", "DUPLICATE BARCODE");
            _oTrackOnLineErrorCodeList.Add("3603", "DUPLICATE EPC CODE");
            _oTrackOnLineErrorCodeList.Add("3604", "UNKNOWN ITEM CODE");
            _oTrackOnLineErrorCodeList.Add("3605", "DUPLICATE BLE CODE");
            _oTrackOnLineErrorCodeList.Add("3651", "TEMPLATE IS IN USE");
            _oTrackOnLineErrorCodeList.Add("3655", "TEMPLATE NOT FOUND OR EMPTY");
            _oTrackOnLineErrorCodeList.Add("3701", "TRIP OUT AND IN TRANSACTION LOCATION BALANCES NOT ZERO");
            _oTrackOnLineErrorCodeList.Add("3702", "NOT ALLOWED TO MANIPULATE TRANSACTION TRIPS");
            _oTrackOnLineErrorCodeList.Add("3703", "TRIP IS FINAL");
            _oTrackOnLineErrorCodeList.Add("4001", "IOT TRIGGERDEFINITION ATLEASTONEVALUEREQUIRED");
            _oTrackOnLineErrorCodeList.Add("4002", "IOT TRIGGERDEFINITION MINABOVEMAX");
            _oTrackOnLineErrorCodeList.Add("4003", "IOT SENSOR ILLEGALTYPECHANGE");
            _oTrackOnLineErrorCodeList.Add("4004", "IOT SENSOR VALUE MISSING");
            _oTrackOnLineErrorCodeList.Add("5100", "EDITOR SOURCE REPORT NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("5101", "CANNOT CHANGE SYSTEM REPORT");
            _oTrackOnLineErrorCodeList.Add("5102", "REPORT NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("5105", "REPORT CONTAINS NO DATA");
            _oTrackOnLineErrorCodeList.Add("5110", "MAX EXPORT COUNT EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("5500", "BALANCE CONFIRMATION IS ACCEPTED");
            _oTrackOnLineErrorCodeList.Add("5501", "BALANCE CONFIRMATION IS PENDING");
            _oTrackOnLineErrorCodeList.Add("5502", "BALANCE CONFIRMATION IS REFUSED");
            _oTrackOnLineErrorCodeList.Add("5503", "BALANCE CONFIRMATION TRANSACTION NOT PROCESSED");
            _oTrackOnLineErrorCodeList.Add("5504", "BALANCE CONFIRMATION COMMENT IS REQUIRED");
            _oTrackOnLineErrorCodeList.Add("5505", "BALANCE CONFIRMATION IS NOT PENDING");
            _oTrackOnLineErrorCodeList.Add("5506", "BALANCE CONFIRMATION MAX TRANSACTION COUNT EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("5507", "BALANCE CONFIRMATION IS NOT THE LAST ONE");
            _oTrackOnLineErrorCodeList.Add("5508", "BALANCE CONFIRMATION IS AUTHORIZED FOR USER");
            _oTrackOnLineErrorCodeList.Add("5509", "BALANCE CONFIRMATION IS ALREADY SENT");
            _oTrackOnLineErrorCodeList.Add("5510", "BALANCE CONFIRMATION STILL ONE IN DISPUTE");
            _oTrackOnLineErrorCodeList.Add("5511", "BALANCE CONFIRMATION ALREADY EXISTS");
            _oTrackOnLineErrorCodeList.Add("5512", "BALANCE CONFIRMATION TOO MUCH CHILD LOCATIONS");
            _oTrackOnLineErrorCodeList.Add("6001", "CUSTOMER PORTAL NOT ACTIVATED");
            _oTrackOnLineErrorCodeList.Add("6002", "USER IS NOT A MEMBER OF THE CUSTOMER PORTAL");
            _oTrackOnLineErrorCodeList.Add("7000", "RENTAL MEMBER ALREADY EXISTS");
            _oTrackOnLineErrorCodeList.Add("7005", "RENTAL MEMBER HAS INVALID ACTIVE TO");
            _oTrackOnLineErrorCodeList.Add("7006", "NOT ALLOWED TO CHANGE SIGNED CONTRACT");
            _oTrackOnLineErrorCodeList.Add("7007", "RENTAL CONTRACT SHOULD CONTAIN ITEMS");
            _oTrackOnLineErrorCodeList.Add("7008", "RENTAL IS NOT PENDING APPROVAL");
            _oTrackOnLineErrorCodeList.Add("7009", "RENTAL CONTRACT HAS NO ACTIVE TO DATE");
            _oTrackOnLineErrorCodeList.Add("7010", "RENTAL CONTRACT HAS INVALID ACTIVE TO");
            _oTrackOnLineErrorCodeList.Add("7011", "RENTAL CONTRACT AUTO CONTINUATION NOT ALLOWED");
            _oTrackOnLineErrorCodeList.Add("7012", "RENTAL CONTRACT HAS NO CANCELATION DATE");
            _oTrackOnLineErrorCodeList.Add("7013", "RENTAL CONTRACT HAS NO CANCELATION PRICE");
            _oTrackOnLineErrorCodeList.Add("7014", "RENTAL CONTRACT INVALID STATUS FOR CANCELATION");
            _oTrackOnLineErrorCodeList.Add("7015", "RENTAL CONTRACT INVALID STATUS FOR REJECT");
            _oTrackOnLineErrorCodeList.Add("7016", "RENTAL CONTRACT IS NOT READY FOR ACTIVATION");
            _oTrackOnLineErrorCodeList.Add("7017", "DUPLICATE RENTAL CONTRACT TYPE");
            _oTrackOnLineErrorCodeList.Add("7018", "RENTAL CONTRACT IS NOT IN STATUS ACTIVE");
            _oTrackOnLineErrorCodeList.Add("7019", "RENTAL CONTRACT ADJUSTMENT SHOULD HAVE ITEMS");
            _oTrackOnLineErrorCodeList.Add("7020", "RENTAL CONTRACT TRANSFER SHOULD HAVE ITEMS");
            _oTrackOnLineErrorCodeList.Add("8000", "FILE TYPE NOT ALLOWED");
            _oTrackOnLineErrorCodeList.Add("8005", "UPLOAD FILE SIZE EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("8010", "UPLOAD MAX SIZE EXCEEDED");
            _oTrackOnLineErrorCodeList.Add("8500", "NOT ALLOWED TO UNSUBSCRIBE NOTIFICATION");
            _oTrackOnLineErrorCodeList.Add("9000", "ADMINISTRATION APIKEY MAX INTERFACE");
            _oTrackOnLineErrorCodeList.Add("9200", "TRANSACTION IMPORT FAILURE");
            _oTrackOnLineErrorCodeList.Add("9201", "TRANSACTION IMPORT ITEM NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("9202", "TRANSACTION IMPORT LOCATION NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("9203", "TRANSACTION IMPORT TYPE INVALID");
            _oTrackOnLineErrorCodeList.Add("9204", "TRANSACTION IMPORT STATUS INVALID");
            _oTrackOnLineErrorCodeList.Add("9299", "UNKNOWN IMPORT ERROR");
            _oTrackOnLineErrorCodeList.Add("9300", "INVALID FORM CONFIGURATION");
            _oTrackOnLineErrorCodeList.Add("9400", "INVALID BUSINESS AUTOMATION CONFIGURATION");
            _oTrackOnLineErrorCodeList.Add("9500", "DOCUMENTDB DOCUMENT GENERAL");
            _oTrackOnLineErrorCodeList.Add("9501", "DOCUMENTDB DOCUMENT NOT FOUND");
            _oTrackOnLineErrorCodeList.Add("9510", "FEE CONFIGURATION MEMBER ALREADY EXISTS");
            _oTrackOnLineErrorCodeList.Add("9511", "FEE CONFIGURATION MEMBER HAS INVALID ACTIVE TO");
            _oTrackOnLineErrorCodeList.Add("9512", "FEE CONFIGURATION UPDATE FAILED");
            _oTrackOnLineErrorCodeList.Add("9513", "FEEDEFINITION IS USED");
            _oTrackOnLineErrorCodeList.Add("9514", "FEEDEFINITION UNITCOUNT IS TOO BIG");
            _oTrackOnLineErrorCodeList.Add("9515", "FEE CONFIGURATION IS INVALID");
            _oTrackOnLineErrorCodeList.Add("9516", "FEE CONFIGURATION MEMBER IS INVALID");
            _oTrackOnLineErrorCodeList.Add("9517", "FEE CONFIGURATION MEMBER IS IN USE");
            _oTrackOnLineErrorCodeList.Add("9518", "FEE CONFIGURATION MEMBER HAS DATE IN PAST");
            _oTrackOnLineErrorCodeList.Add("9519", "FEE CONFIGURATION HAS NO MEMBERS");
            _oTrackOnLineErrorCodeList.Add("9610", "BATCH CALCULATION UNDELETABLE");
            _oTrackOnLineErrorCodeList.Add("9611", "BATCH CALCULATION CAN NOT BE STARTED");
            _oTrackOnLineErrorCodeList.Add("9612", "BATCH CALCULATION CAN NOT BE MARKED AS PROCESSED");
            _oTrackOnLineErrorCodeList.Add("9613", "BATCH CALCULATION NOT FINISHED");
            _oTrackOnLineErrorCodeList.Add("9710", "EXTERNAL USER PORTAL NOT ACTIVATED");
            _oTrackOnLineErrorCodeList.Add("9711", "USER IS NOT A MEMBER OF THE EXTERNAL USER PORTAL");
            _oTrackOnLineErrorCodeList.Add("9712", "EXTERNAL USER ADMINISTRATION NOT CREATED");
            _oTrackOnLineErrorCodeList.Add("9713", "PORTAL USERGROUP TRANSACTIONTYPE IS REQUIRED");
            _oTrackOnLineErrorCodeList.Add("9714", "NOT ALLOWED TO ADD USER FROM OWN ADMINISTRATION");
            _oTrackOnLineErrorCodeList.Add("9910", "IOT MEASUREMENTS AGGREGATION FAILURE");
            _oTrackOnLineErrorCodeList.Add("9970", "AZURE ACCOUNT EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("9971", "AZURE BLOB UPLOAD EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("9972", "AZURE BLOB DOWNLOAD EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("9973", "AZURE BLOB DELETE EXCEPTION");
            _oTrackOnLineErrorCodeList.Add("10001", "IMPORT EXTERNAL SOURCE MISSING");
            _oTrackOnLineErrorCodeList.Add("10110", "BUSINESSRULE SHOULD CONTAIN ACTION BLOCK");
            _oTrackOnLineErrorCodeList.Add("10200", "AUDIT STATUS INVALID");
            _oTrackOnLineErrorCodeList.Add("10201", "AUDIT NOT IN CORRECT STATE TO SETTLE");
            _oTrackOnLineErrorCodeList.Add("10202", "AUDIT HAS NO DIFFERNCES TO SETTLE");
            _oTrackOnLineErrorCodeList.Add("10203", "COULD NOT CREATE SETTLE TRANSACTIONS FOR THIS AUDIT");
            _oTrackOnLineErrorCodeList.Add("10204", "AUDIT IS ALREADY SETTLED");
            _oTrackOnLineErrorCodeList.Add("10300", "PACKAGING LABEL USED IN FINAL TRANSACTION");
            _oTrackOnLineErrorCodeList.Add("99999", "UNKNOWN ERROR");
            _oTrackOnLineErrorCodeList.Add("999990", "NOT FOUND");
        }

        // On-Line TrackOnLine à-t-il en ligne ( false == Off-Line, true == On_Line)
        public Boolean isOnLine() {

            // The Uri constructor is outside the try, so a URL that is not absolute throws
            // UriFormatException to the caller instead of returning false.
            Uri uri = new Uri(URL);
            // Replaces the path with "/" to probe the host root instead of the API path. For a URL
            // whose path is "/api/v1", the request goes to scheme, host and port followed by "/".
            // When URL has no path, PathAndQuery is "/" and the string is unchanged.
            String url = URL.Replace(uri.PathAndQuery, @"/");

            // No timeout is set here, so the HttpWebRequest default of 100 seconds applies and a
            // silent host can block the caller that long before false is returned.
            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            HttpWebResponse loResponse = null;
            try {                
                // HttpWebRequest raises WebException for error statuses as well as for network
                // failures. A 401, a 404 or a 500 at the root therefore all report offline, just
                // as an unreachable host does.
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException) {

                return false;

            }

            // The status is read before Close because the response object must not be used after
            // it is released.
            HttpStatusCode lnStatus = loResponse.StatusCode;
            loResponse.Close();
            // Only 200 counts as online. Another success code, such as 204 from the root, returns
            // false.
            if (lnStatus == HttpStatusCode.OK) {

                return true;

            } else {

                return false;

            }

        } // On-Line TrackOnLine à-t-il en ligne ( false == Off-Line, true == On_Line)

        
        // Retourne le detail d'une location à partir de son numéro sous forme d'objet
        public BO.Location getLocationByNumber(String pNumber) {

            // The empty second argument asks the cache by number only. A non-null cache entry
            // returns at once with no network call; a null result goes on to the service.
            BO.Location oLoc = Variables.getSingleton().getLocation(pNumber, "");
            if (oLoc != null) return oLoc;

            // The number is URL-encoded, so characters such as "&" or spaces in pNumber stay part
            // of the number.
            String url = URL + @"/location?Number=" + WebUtility.UrlEncode(pNumber);

            // The request is a GET with no body, so only the proxy setup and the key header are
            // added before it is sent.
            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            loWebService.Headers.Add("X-ApiKey", ApiKey);

            HttpWebResponse loResponse = null;
            try {
                // This is the only call in the class with an explicit timeout (5000 ms). If it
                // expires, the resulting WebException has no response and surfaces as the
                // connection-failure exception below.
                loWebService.Timeout = 5000;
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException leException) {

                // An error status, such as 404, comes with its response and is handled below. With
                // no response, the original WebException is not kept as the inner exception; only
                // its message is carried into the new one.
                loResponse = (HttpWebResponse)leException.Response;
                // A null response means no HTTP reply arrived, for example a DNS failure, a
                // refused connection or the timeout above.
                if (loResponse == null)
                    throw new Exception(@"Impossible de se connecter à TrackOnLine : "+ leException.Message);
        
            }

            // Reached either with a 200 from the try, or with the error response taken from the
            // WebException; 404 arrives by the second route.
            HttpStatusCode lnStatus = loResponse.StatusCode;
            if (lnStatus == HttpStatusCode.OK) {

                // The whole body is read before Close, because closing the response first would
                // discard the stream.
                StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                String lcData = loStreamRead.ReadToEnd();
                loResponse.Close();

                // The cache entry that follows is keyed by oLoc.Number from the parsed reply, not
                // by pNumber. If the service returns the number in another form, a later lookup
                // with the same pNumber will miss the cache and call the service again.
                oLoc = BO.Location.parseJson(lcData);

                // Sauvegarde en cache
                Variables.getSingleton().saveLocation(oLoc.Number, oLoc.ExternalNumbers, true, oLoc.Name, oLoc.EmailAddress);

                // A found location is returned after being cached, so the next call with its
                // number is answered from the Variables singleton.
                return oLoc;

            } else if (lnStatus == HttpStatusCode.NoContent || lnStatus == HttpStatusCode.NotFound) {

                // 204 and 404 are both treated as "no such location". The miss is cached under
                // pNumber with the found flag false and empty name, email and external numbers.
                loResponse.Close();
                // Sauvegarde en cache
                Variables.getSingleton().saveLocation(pNumber, "", false, "", "");
                // Null is returned for a known miss, whereas connection failures and other
                // statuses throw, so callers can tell "not found" from "could not ask".
                return null;

            } else {

                // 401 gets its own message; any other status reports the full request URL and the
                // enum name, for example "InternalServerError" for 500, or the bare number for a
                // code the enum does not name.
                if (lnStatus == HttpStatusCode.Unauthorized) {
                    throw new Exception(@"Appel TrackOnLine refusé car non autorisé (probablement dû à une clé invalide)");
                } else {
                    throw new Exception(@"Erreur TrackOnLine requête " + url + @" réponse "+ lnStatus.ToString());
                }

            }

        } // Retourne le detail d'une location à partir de son numéro

        // Recherche d'une location par numéro externe : retourne toujours null
        public BO.Location getLocationByExternalNumber(String pNumber) {
            // Ignores pNumber and makes no request or cache access. Every call gives the same
            // result that getLocationByNumber gives for an unknown number.
            return null;
        } // Recherche d'une location par numéro externe

        // Poste des transactions vers CynoNor
        public ResultBatch postTransactions(List<Transaction> oList) {

            // Stays null if the first poll of the result endpoint answers 204 or 404. A null
            // return therefore does not signal failure, since failures throw.
            ResultBatch ob = null;  

            // The same endpoint takes the whole list in one request; the batch is not split.
            String url = URL + @"/transaction";
             
            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            // Preparation du JSON
            String body = "";
            // Items are joined with ",\n". Two items give "a,\nb", which becomes "[a,\nb]" below,
            // and an empty list posts "[]".
            foreach (Transaction o in oList) {
                // The separator depends on body being non-empty, not on the item's position. If
                // the first item's JSON were empty, no comma would come before the second.
                if (!String.IsNullOrEmpty(body)) body += ",\n";
                body += o.toJson();
            }
            // The array brackets are added after the loop, so each toJson must return a single
            // JSON object with no brackets of its own.
            body = @"[" + body + @"]";
            // When debugging is on, the exact payload is written to transactions.txt in the
            // process working directory before sending, overwriting the previous call's file.
            if (Variables.getSingleton()._Webservice_Debug) System.IO.File.WriteAllText("transactions.txt", body);
            // ContentLength must be the UTF-8 byte count, not the string length: a single "é" is
            // one char but two bytes.
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(body);

            // Method, ContentType and ContentLength must be set before GetRequestStream;
            // HttpWebRequest rejects changes to them once the request stream is open.
            loWebService.Method = @"POST";
            loWebService.ContentType = @"application/json";
            loWebService.ContentLength = data.Length;

            // The key header is added after the body is prepared but before the stream is opened,
            // which is when headers are committed.
            loWebService.Headers.Add("X-ApiKey", ApiKey);

            // Envoi des données
            using (Stream lcoStreamData = loWebService.GetRequestStream()) {

                // Disposing the stream at the end of the using completes the body before
                // GetResponse. A connection failure while opening this stream is not caught here
                // and reaches the caller as a raw WebException.
                lcoStreamData.Write(data, 0, data.Length);

            }

            // Recupération des résults
            HttpWebResponse loResponse = null;
            try {
                // No Timeout is set, so the default applies to the POST and to each poll that
                // follows.
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException leException) {

                // Response is present only when the server replied. A pure connection failure
                // leaves it null and is reported as such.
                if (leException.Response == null)
                    throw new Exception(@"Impossible de se connecter à TrackOnLine : " + leException.Message);
                // The error body is expected in the service's problem format and parsed as
                // ResultPost. Its Status, Title and Errors are joined into the exception text, so
                // the service's own code and details reach the caller.
                StreamReader loStreamRead = new StreamReader(leException.Response.GetResponseStream());
                String lcData = loStreamRead.ReadToEnd();

                ResultPost oResultPost = ResultPost.parseJson(lcData);
                throw new Exception(@"Erreur TrackOnLine envoi transaction, réponse "+ oResultPost.Status +@" "+ oResultPost.Title +@" " + oResultPost.Errors);

            }

            // Only 200 counts as accepted. Any other success code, for example 202 to the POST,
            // falls through to the else branch and throws with the body's title.
            HttpStatusCode lnStatus = loResponse.StatusCode;
            if (lnStatus == HttpStatusCode.OK) {

                StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                // The 200 body is the batch identifier as a JSON string, so it arrives wrapped in
                // quotes.
                String batchGUID = loStreamRead.ReadToEnd();
                loResponse.Close();
                // Strips the quotes and surrounding whitespace: "\"abc-123\"\n" becomes "abc-123",
                // which is appended to the result URL as is.
                String _batchGUID = batchGUID.Replace("\"", "").Trim();

                // The first poll is made at once, with no wait, so a batch the service finishes
                // quickly returns without sleeping.
                ob = getResultPostTransaction(_batchGUID);

                // A null poll result (204/404) ends the wait at once and null is returned.
                Boolean lNotFinished = (ob != null ? ob.NotFinished : false);
                // i counts the polls made so far. Tracing the loop: poll 1 sets i to 1, and each
                // pass sleeps, polls and increments. When the eleventh poll leaves i at 11, the
                // check stops the loop. That makes at most 11 polls and 10 sleeps, about 30
                // seconds of waiting plus request time.
                Int32 i = 1;
                while (lNotFinished) {
                    // Thread.Sleep blocks the calling thread for the whole wait, so calling this
                    // from a UI thread freezes it for up to about 30 seconds.
                    Thread.Sleep(3000);
                    ob = getResultPostTransaction(_batchGUID);
                    lNotFinished = (ob != null ? ob.NotFinished : false);
                    i++;
                    // Reaching the limit only stops the polling. ob is still the unfinished
                    // placeholder with NotFinished true and BatchGUID set, so callers must check
                    // NotFinished rather than assume a returned object is complete.
                    if (lNotFinished && i>10) lNotFinished = false;
                }

            } else {

                // 401 is named separately because its body is not parsed for a title.
                if (lnStatus == HttpStatusCode.Unauthorized) {
                    throw new Exception(@"Appel TrackOnLine refusé car non autorisé (probablement dû à une clé invalide)");
                } else {
                
                    // A non-200 success status still has a readable body, which is parsed for its
                    // title; the status enum name is used in place of the body's Status field.
                    StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                    String lcData = loStreamRead.ReadToEnd();

                    ResultPost oResultPost = ResultPost.parseJson(lcData);
                    throw new Exception(@"Erreur TrackOnLine envoi transaction, réponse " + lnStatus.ToString() + @" " + oResultPost.Title);
                    
                }

            }

            // The return can be a finished result, null after 204/404, or the unfinished
            // placeholder left by the poll limit.
            return ob;

        } // Poste des transactions vers CynoNor

        // Retourne le detail d'une description de postTransactions sous forme d'objet
        protected ResultBatch getResultPostTransaction(String pGUID) {

            // pGUID is appended without URL encoding; postTransactions passes the identifier with
            // its quotes already stripped.
            String url = URL + @"/transaction/result/" + pGUID;

            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            loWebService.Headers.Add("X-ApiKey", ApiKey);

            HttpWebResponse loResponse = null;
            try {
                // Unlike getLocationByNumber, no timeout is set, so a stalled poll can hold the
                // loop in postTransactions for the default timeout.
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException leException) {

                // An error HTTP status comes with its response and is handled below; only a
                // failure with no response surfaces here as a connection failure.
                loResponse = (HttpWebResponse)leException.Response;
                if (loResponse == null)
                    throw new Exception(@"Impossible de se connecter à TrackOnLine : " + leException.Message);

            }

            HttpStatusCode lnStatus = loResponse.StatusCode;
            // Only a 200 carries a parsed result; whether that result is finished is decided by
            // ResultBatch.parseJson, and postTransactions stops or continues polling on its
            // NotFinished flag.
            if (lnStatus == HttpStatusCode.OK) {

                StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                String lcData = loStreamRead.ReadToEnd();
                loResponse.Close();

                return ResultBatch.parseJson(lcData);

            } else if (lnStatus == HttpStatusCode.NoContent || lnStatus == HttpStatusCode.NotFound) {

                // 204/404 return null, which stops the polling loop in postTransactions at once.
                loResponse.Close();
                return null;

            } else if (lnStatus == HttpStatusCode.Accepted) {

                // The response is closed so that its connection serves the next poll.
                loResponse.Close();
                // 202 means the batch is still being processed. The placeholder sets NotFinished
                // so the caller polls again and keeps the identifier so a later retry can reuse
                // it.
                ResultBatch ob = new ResultBatch();
                ob.NotFinished = true;
                ob.BatchGUID = pGUID;

                return ob;

            } else {

                // Reaching here requires a status other than 200, 202, 204 or 404, for example a
                // 500 taken from the WebException; it aborts the caller's whole wait.
                if (lnStatus == HttpStatusCode.Unauthorized) {
                    throw new Exception(@"Appel TrackOnLine refusé car non autorisé (probablement dû à une clé invalide)");
                } else {
                    throw new Exception(@"Erreur TrackOnLine requête " + url + @" réponse " + lnStatus.ToString());
                }

            }

        } // Retourne le detail d'une description de postTransactions

        // Poste des locations vers Cynonor. Attention oHeader doit correspondre, dans le meme ordre, aux colonnes de locations (!! pas TriggerDefinitionValue) dans cynonor
        public ResultBatch postLocations(List<BO.Location> oList, List<String> oHeader) {

            // Same flow as postTransactions, with the same meaning for a null or unfinished
            // result.
            ResultBatch ob = null;

            // Locations are posted to "/location", the same path getLocationByNumber reads with a
            // query string.
            String url = URL + @"/location";

            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            // Preparation du JSON
            String body = "";
            // The same oHeader list is passed to every location, so all items are serialized with
            // the same column order.
            foreach (BO.Location o in oList) {
                if (!String.IsNullOrEmpty(body)) body += ",\n";
                // Each location's toJson is given oHeader to pick and order the fields it writes.
                // The joining rules are those of postTransactions: ",\n" between items and "[]"
                // for an empty list.
                body += o.toJson(oHeader);
            }
            body = @"[" + body + @"]";
            // Debug output goes to locations.txt in the working directory, overwriting the
            // previous call's file, so the transaction and location dumps do not replace each
            // other.
            if (Variables.getSingleton()._Webservice_Debug) System.IO.File.WriteAllText("locations.txt", body);
            // As for transactions, ContentLength below is the UTF-8 byte count, not the number of
            // chars.
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(body);

            // These properties must be set before GetRequestStream opens the body, as in
            // postTransactions.
            loWebService.Method = @"POST";
            loWebService.ContentType = @"application/json";
            loWebService.ContentLength = data.Length;

            loWebService.Headers.Add("X-ApiKey", ApiKey);

            // Envoi des données
            using (Stream lcoStreamData = loWebService.GetRequestStream()) {

                // Closing the stream at the end of the using completes the body; failures while
                // opening it propagate uncaught.
                lcoStreamData.Write(data, 0, data.Length);

            }

            // Recupération des résults
            HttpWebResponse loResponse = null;
            try {
                // Error statuses from the POST land in the catch with the server's body; only a
                // missing response is reported as a connection failure.
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException leException) {

                // The error stream exists only if the server replied. Without a response, the
                // connection failure is reported instead of the service message.
                if (leException.Response == null)
                    throw new Exception(@"Impossible de se connecter à TrackOnLine : " + leException.Message);
                // The error body is parsed as ResultPost, and its Status, Title and Errors go into
                // the exception, labelled as a location upload.
                StreamReader loStreamRead = new StreamReader(leException.Response.GetResponseStream());
                String lcData = loStreamRead.ReadToEnd();

                ResultPost oResultPost = ResultPost.parseJson(lcData);
                throw new Exception(@"Erreur TrackOnLine envoi location, réponse " + oResultPost.Status + @" " + oResultPost.Title + @" " + oResultPost.Errors);

            }

            // Only 200 proceeds to polling; any other status throws, as in postTransactions.
            HttpStatusCode lnStatus = loResponse.StatusCode;
            if (lnStatus == HttpStatusCode.OK) {

                StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                // The body is the batch identifier in JSON quotes; the quotes and whitespace are
                // stripped before polling.
                String batchGUID = loStreamRead.ReadToEnd();
                loResponse.Close();
                String _batchGUID = batchGUID.Replace("\"", "").Trim();

                // The first poll is immediate; later polls wait three seconds each.
                ob = getResultPostLocation(_batchGUID);

                // Polling stops when the result is null or finished, or after the eleventh poll,
                // as traced in postTransactions; the last result is returned either way.
                Boolean lNotFinished = (ob != null ? ob.NotFinished : false);
                Int32 i = 1;
                while (lNotFinished) {
                    // The calling thread is blocked during each wait.
                    Thread.Sleep(3000);
                    ob = getResultPostLocation(_batchGUID);
                    lNotFinished = (ob != null ? ob.NotFinished : false);
                    i++;
                    if (lNotFinished && i > 10) lNotFinished = false;
                }

            } else {

                // 401 is reported without reading the body; other statuses read the body for its
                // title.
                if (lnStatus == HttpStatusCode.Unauthorized) {
                    throw new Exception(@"Appel TrackOnLine refusé car non autorisé (probablement dû à une clé invalide)");
                } else {

                    // The body of a non-200 success reply is parsed only for its title.
                    StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                    String lcData = loStreamRead.ReadToEnd();

                    ResultPost oResultPost = ResultPost.parseJson(lcData);
                    throw new Exception(@"Erreur TrackOnLine envoi location, réponse " + lnStatus.ToString() + @" " + oResultPost.Title);

                }

            }

            // Returns a finished result, null, or an unfinished placeholder that still holds the
            // batch identifier.
            return ob;

        } // Poste des locations vers Cynonor

        // Retourne le detail d'une description de postLocation sous forme d'objet
        protected ResultBatch getResultPostLocation(String pGUID) {

            // pGUID is appended without encoding, as in getResultPostTransaction.
            String url = URL + @"/location/result/" + pGUID;

            WebRequest loWebService = WebRequest.Create(url);
            WebProxyConfigurator oProxy = new WebProxyConfigurator();
            oProxy.configureService(loWebService);

            loWebService.Headers.Add("X-ApiKey", ApiKey);

            HttpWebResponse loResponse = null;
            try {
                // No timeout is set for this poll, so the default applies.
                loResponse = (HttpWebResponse)loWebService.GetResponse();
            } catch (WebException leException) {

                // Error HTTP statuses come with their response and are handled below; connection
                // failures end here.
                loResponse = (HttpWebResponse)leException.Response;
                if (loResponse == null)
                    throw new Exception(@"Impossible de se connecter à TrackOnLine : " + leException.Message);

            }

            // Status handling matches getResultPostTransaction: 200 parses the result, 204/404
            // give null, 202 gives a placeholder, and anything else throws.
            HttpStatusCode lnStatus = loResponse.StatusCode;
            if (lnStatus == HttpStatusCode.OK) {

                StreamReader loStreamRead = new StreamReader(loResponse.GetResponseStream());
                String lcData = loStreamRead.ReadToEnd();
                loResponse.Close();

                // Whether the parsed result is finished is left to ResultBatch.parseJson;
                // postLocations polls again while its NotFinished flag is true.
                return ResultBatch.parseJson(lcData);

            } else if (lnStatus == HttpStatusCode.NoContent || lnStatus == HttpStatusCode.NotFound) {

                // Null here ends the polling loop in postLocations at once.
                loResponse.Close();
                return null;

            } else if (lnStatus == HttpStatusCode.Accepted) {

                // The response is closed so that its connection serves the next poll.
                loResponse.Close();
                // The 202 placeholder has NotFinished set and keeps pGUID, so the caller keeps
                // polling and can later report or retry the same batch.
                ResultBatch ob = new ResultBatch();
                ob.NotFinished = true;
                ob.BatchGUID = pGUID;

                return ob;

            } else {

                // Any unhandled status, such as 500, throws and ends the caller's wait.
                if (lnStatus == HttpStatusCode.Unauthorized) {
                    throw new Exception(@"Appel TrackOnLine refusé car non autorisé (probablement dû à une clé invalide)");
                } else {
                    throw new Exception(@"Erreur TrackOnLine requête " + url + @" réponse " + lnStatus.ToString());
                }

            }

        } // Retourne le detail d'une description de postLocation

    } // End Class #######################################################################


}
