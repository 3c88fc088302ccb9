// Stand-in for the online TrackOnLine REST service that BS.TrackOnLine calls, which can't be had
// here. It listens on 127.0.0.1 over HttpListener, keeps the locations and transactions that it is
// sent in memory (it starts empty), checks them and answers with the batch results that
// BO.ResultBatch reads; a number or a batch that it does not know answers 404. Start: mono TrackOnLineStub.exe [PORT] [APIKEY] (8089 and YOUR_API_KEY by
// default); it runs until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TrackOnLineStub
{
    public class TrackOnLineServer
    {
        private const string cAPI = "/api/v1";

        private readonly HttpListener _oListener = new HttpListener();
        private readonly string _sApiKey;
        private readonly object _oLock = new object();
        private readonly Dictionary<string, JObject> _oResults = new Dictionary<string, JObject>();
        private readonly Dictionary<string, int> _oPolls = new Dictionary<string, int>();

        /// <summary>
        /// How many times a batch's result answers 202 (still being processed) before it is given;
        /// 0 by default.
        /// </summary>
        public int PendingPolls = 0;

        /// <summary>
        /// What was stored, by location number and by transaction number, as it was sent.
        /// </summary>
        public readonly Dictionary<string, JObject> Locations = new Dictionary<string, JObject>();
        public readonly Dictionary<string, JObject> Transactions = new Dictionary<string, JObject>();

        public TrackOnLineServer(int iPort, string sApiKey)
        {
            _sApiKey = sApiKey;
            _oListener.Prefixes.Add("http://127.0.0.1:" + iPort + "/");
        }

        public static void Main(string[] args)
        {
            int iPort = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string sApiKey = args.Length > 1 ? args[1] : "YOUR_API_KEY";
            new TrackOnLineServer(iPort, sApiKey).Start();
            Console.WriteLine("TrackOnLine stand-in on http://127.0.0.1:" + iPort + cAPI + ", X-ApiKey " + sApiKey);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _oListener.Start();
            Thread oThread = new Thread(listen);
            oThread.IsBackground = true;
            oThread.Start();
        }

        public void Stop()
        {
            _oListener.Close();
        }

        private void listen()
        {
            while (true)
            {
                HttpListenerContext oContext;
                try
                {
                    oContext = _oListener.GetContext();
                }
                catch (Exception)
                {
                    return; // arrêté
                }
                int iStatus;
                string sBody;
                try
                {
                    lock (_oLock)
                        sBody = answer(oContext.Request, out iStatus);
                }
                catch (Exception ex)
                {
                    iStatus = 400;
                    sBody = error(400, "Bad Request", ex.Message);
                }
                Console.WriteLine(oContext.Request.HttpMethod + " " + oContext.Request.Url.PathAndQuery + " -> " + iStatus);
                byte[] aData = Encoding.UTF8.GetBytes(sBody ?? "");
                oContext.Response.StatusCode = iStatus;
                oContext.Response.ContentType = "application/json; charset=utf-8";
                oContext.Response.ContentLength64 = aData.Length;
                oContext.Response.OutputStream.Write(aData, 0, aData.Length);
                oContext.Response.Close();
            }
        }

        /// <summary>
        /// Sets the status and returns the JSON body, or null for none.
        /// </summary>
        private string answer(HttpListenerRequest oRequest, out int iStatus)
        {
            string sPath = oRequest.Url.AbsolutePath.TrimEnd('/');
            iStatus = 200;
            if (sPath.Length == 0)
                return null;
            if (!sPath.StartsWith(cAPI))
            {
                iStatus = 404;
                return error(404, "Not Found", sPath);
            }
            if (oRequest.Headers["X-ApiKey"] != _sApiKey)
            {
                iStatus = 401;
                return error(401, "Unauthorized", "X-ApiKey invalid");
            }

            sPath = sPath.Substring(cAPI.Length);
            if (oRequest.HttpMethod == "GET" && sPath == "/location")
            {
                JObject oLocation;
                if (!Locations.TryGetValue(oRequest.QueryString["Number"] ?? "", out oLocation))
                {
                    iStatus = 404;
                    return error(404, "Not Found", "location " + oRequest.QueryString["Number"]);
                }
                JObject oAnswer = new JObject();
                oAnswer["number"] = oLocation["number"];
                oAnswer["name"] = oLocation["name"];
                oAnswer["emailAddress"] = oLocation["emailAddress"];
                return new JArray(oAnswer).ToString();
            }
            if (oRequest.HttpMethod == "POST" && (sPath == "/location" || sPath == "/transaction"))
            {
                JArray aItems;
                using (JsonTextReader oReader = new JsonTextReader(new StreamReader(oRequest.InputStream, Encoding.UTF8)))
                {
                    // Dates are kept as the text that was sent.
                    oReader.DateParseHandling = DateParseHandling.None;
                    aItems = JArray.Load(oReader);
                }
                JArray aResultItems = new JArray();
                foreach (JObject oItem in aItems)
                    aResultItems.Add(sPath == "/location" ? storeLocation(oItem) : storeTransaction(oItem));

                bool bHasErrors = false;
                foreach (JObject oResultItem in aResultItems)
                    bHasErrors |= (bool)oResultItem["Failed"];
                JObject oResult = new JObject();
                oResult["HasErrors"] = bHasErrors;
                oResult["HasWarnings"] = false;
                oResult["ItemCount"] = aResultItems.Count;
                oResult["ResultItems"] = aResultItems;

                string sId = Guid.NewGuid().ToString();
                _oResults[sPath + "/result/" + sId] = oResult;
                return JsonConvert.SerializeObject(sId);
            }
            JObject oBatchResult;
            if (oRequest.HttpMethod == "GET" && _oResults.TryGetValue(sPath, out oBatchResult))
            {
                int iPolls;
                _oPolls.TryGetValue(sPath, out iPolls);
                _oPolls[sPath] = iPolls + 1;
                if (iPolls < PendingPolls)
                {
                    iStatus = 202;
                    return null;
                }
                return oBatchResult.ToString();
            }
            iStatus = 404;
            return error(404, "Not Found", sPath);
        }

        private JObject storeLocation(JObject oLocation)
        {
            string sNumber = (string)oLocation["number"];
            if (string.IsNullOrEmpty((string)oLocation["name"]))
                return result(sNumber, 2007, "name is required");
            if ((int?)oLocation["type"] == null || (int)oLocation["type"] == 0)
                return result(sNumber, 2007, "type is required");
            return store(Locations, sNumber, oLocation);
        }

        private JObject storeTransaction(JObject oTransaction)
        {
            string sNumber = (string)oTransaction["TransactionNumber"];
            string sFrom = findLocation(oTransaction["fromLocation"] as JObject);
            string sTo = findLocation(oTransaction["toLocation"] as JObject);
            if (sFrom == null)
                return result(sNumber, 9202, "fromLocation not found");
            if (sTo == null)
                return result(sNumber, 9202, "toLocation not found");
            if (sFrom == sTo)
                return result(sNumber, 3402, "fromLocation and toLocation are the same");

            JArray aItems = oTransaction["transactionItems"] as JArray;
            if (aItems == null || aItems.Count == 0)
                return result(sNumber, 3401, "no item");
            foreach (JToken oItem in aItems)
                if ((int)oItem["quantity"] < 0)
                    return result(sNumber, 3412, "negative quantity for item " + oItem["ItemDefinition"]["number"]);
            return store(Transactions, sNumber, oTransaction);
        }

        /// <summary>
        /// The number of the stored location that the side names, by its Number or by one of its
        /// external numbers (source and number), or null.
        /// </summary>
        private string findLocation(JObject oSide)
        {
            if (oSide == null)
                return null;
            string sNumber = (string)oSide["Number"];
            if (sNumber != null)
                return Locations.ContainsKey(sNumber) ? sNumber : null;
            foreach (JToken oWanted in (oSide["externalNumbers"] as JArray) ?? new JArray())
                foreach (KeyValuePair<string, JObject> oLocation in Locations)
                    foreach (JToken oExternal in (oLocation.Value["externalNumbers"] as JArray) ?? new JArray())
                        if ((string)oExternal["source"] == (string)oWanted["source"] && (string)oExternal["number"] == (string)oWanted["number"])
                            return oLocation.Key;
            return null;
        }

        private static JObject store(Dictionary<string, JObject> oStore, string sNumber, JObject oItem)
        {
            bool bUpdated = oStore.ContainsKey(sNumber);
            oStore[sNumber] = oItem;
            JObject oResult = result(sNumber, 0, bUpdated ? "updated" : "inserted");
            oResult["Inserted"] = !bUpdated;
            oResult["Updated"] = bUpdated;
            return oResult;
        }

        private static JObject result(string sNumber, int iError, string sMessage)
        {
            JObject oResult = new JObject();
            oResult["Number"] = sNumber;
            oResult["Inserted"] = false;
            oResult["Updated"] = false;
            oResult["Failed"] = iError != 0;
            oResult["Error"] = iError;
            oResult["Warning"] = new JArray();
            oResult["ResultMessage"] = sMessage;
            return oResult;
        }

        private static string error(int iStatus, string sTitle, string sErrors)
        {
            JObject oError = new JObject();
            oError["title"] = sTitle;
            oError["status"] = iStatus;
            oError["errors"] = sErrors;
            return oError.ToString();
        }
    }
}
