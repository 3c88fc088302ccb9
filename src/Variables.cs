using System;
using System.Collections.Generic;
using System.Configuration;
using PelbeTix.CynoNor.Deposit.BO;

namespace PelbeTix
{
    /// <summary>
    /// Paramètres du programme, lus une fois dans les appSettings de App.config : une clé par
    /// champ, nommée comme le champ sans son '_' de tête. Une clé absente donne "", 0, false ou une
    /// liste vide.
    /// </summary>
    public class Variables
    {
        #region Variables
        private static Variables _oSingleton = null;

        public string _Batch_ImportPath;
        public string _Batch_ArchivePath;
        public string _Batch_ScanSubFolders;
        public string _Smtp_Host;
        public int _Smtp_Port;
        public string _Smtp_Login;
        public string _Smtp_Password;
        public string _Smtp_From;
        public string _Smtp_Bcc;
        public string _Webservice_Url;
        public string _Webservice_ApiKey;
        public bool _Webservice_Debug;
        /// <summary>
        /// Noms des colonnes supplémentaires, sans espaces et en majuscules.
        /// </summary>
        public List<string> _ListLocationNewColumns;
        public List<string> _ListTransactionNewColumns;
        public List<TransactionType> _ListTransactionTypes;
        /// <summary>
        /// Le dépôt partagé par tout le batch.
        /// </summary>
        public PelbeTix.CynoNor.Deposit.BS.Deposit _Deposit;

        /// <summary>
        /// Cache des locations lues sur TrackOnLine, par numéro, pour la durée du programme.
        /// </summary>
        private Dictionary<string, Location> _oLocationList = new Dictionary<string, Location>();
        #endregion

        #region Constructeurs
        private Variables()
        {
            _Batch_ImportPath = getSetting("Batch_ImportPath");
            _Batch_ArchivePath = getSetting("Batch_ArchivePath");
            _Batch_ScanSubFolders = getSetting("Batch_ScanSubFolders");
            _Smtp_Host = getSetting("Smtp_Host");
            int.TryParse(getSetting("Smtp_Port"), out _Smtp_Port);
            _Smtp_Login = getSetting("Smtp_Login");
            _Smtp_Password = getSetting("Smtp_Password");
            _Smtp_From = getSetting("Smtp_From");
            _Smtp_Bcc = getSetting("Smtp_Bcc");
            _Webservice_Url = getSetting("Webservice_Url");
            _Webservice_ApiKey = getSetting("Webservice_ApiKey");
            bool.TryParse(getSetting("Webservice_Debug"), out _Webservice_Debug);
            _ListLocationNewColumns = getColumns("ListLocationNewColumns");
            _ListTransactionNewColumns = getColumns("ListTransactionNewColumns");

            // ListTransactionTypes : paires Label=Id séparées par des virgules
            _ListTransactionTypes = new List<TransactionType>();
            foreach (string sPair in getSetting("ListTransactionTypes").Split(','))
            {
                string[] aPair = sPair.Split('=');
                if (aPair.Length == 2)
                    _ListTransactionTypes.Add(new TransactionType(aPair[0].Trim(), aPair[1].Trim()));
            }

            _Deposit = new PelbeTix.CynoNor.Deposit.BS.Deposit();
        }
        #endregion

        #region Méthodes
        public static Variables getSingleton()
        {
            if (_oSingleton == null)
                _oSingleton = new Variables();
            return _oSingleton;
        }

        /// <summary>
        /// Enregistre (ou remplace) une location dans le cache, trouvée ou non sur TrackOnLine.
        /// </summary>
        public void saveLocation(string sNumber, string sExternalNumbers, bool bExists, string sName, string sEmail)
        {
            if (sNumber == null)
                return;
            Location oLocation = new Location();
            oLocation.Number = sNumber;
            oLocation.ExternalNumbers = sExternalNumbers;
            oLocation.Exists = bExists;
            oLocation.Name = sName;
            oLocation.EmailAddress = sEmail;
            _oLocationList[sNumber] = oLocation;
        }

        /// <summary>
        /// Donne la location enregistrée sous ce numéro (Exists indique si elle a été trouvée), ou
        /// null si aucune ne l'a été.
        /// </summary>
        public Location getLocation(string sNumber, string sExternalNumber)
        {
            Location oLocation = null;
            if (sNumber != null)
                _oLocationList.TryGetValue(sNumber, out oLocation);
            return oLocation;
        }

        private static string getSetting(string sKey)
        {
            return ConfigurationManager.AppSettings[sKey] ?? "";
        }

        private static List<string> getColumns(string sKey)
        {
            List<string> oList = new List<string>();
            foreach (string sColumn in getSetting(sKey).Split(','))
                if (sColumn.Trim().Length > 0)
                    oList.Add(sColumn.Trim().ToUpper());
            return oList;
        }
        #endregion
    }
}
