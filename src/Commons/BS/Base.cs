using System;
using System.Collections.Generic;
using PelbeTix.Commons.Message;

namespace PelbeTix.Commons.BS
{
    /// <summary>
    /// Parsing helpers for the reader classes. Messages found while reading go into MessageList.
    /// </summary>
    public class Base
    {
        #region Variables
        protected List<PelbeTix.Commons.Message.Base> _oMessageList = new List<PelbeTix.Commons.Message.Base>();
 
        #endregion
        #region Getters/Setters
        /// <summary>
        /// Donne la liste des messages
        /// </summary>
        public virtual List<Message.Base> MessageList { get { return _oMessageList; } }
 
        #endregion
        #region Méthodes
        /// <summary>
        /// Extraction des champs d'une ligne de type CSV
        /// </summary>
        /// <param name="sLine">Ligne qui est passée en paramètre</param>
        /// <returns>Liste des champs de la ligne</returns>
        protected List<string> extractLine(string sLine)
        {
            List<string> oList = new List<string>();
            char[] sep = { ';' };
            // Only ';' splits fields. An empty line still yields one empty field.
            string[] sTab = sLine.Split(sep);
            foreach (string sField in sTab)
            {
                // A doubled quote becomes an apostrophe before single quotes are removed, so the
                // order of the two Replace calls matters. Example: "a""b" gives a'b.
                oList.Add(sField.Replace("\"\"", "'").Replace("\"", "").Trim());
            }
            return oList;
        }


        /// <summary>
        /// Extraction du nom d'une colonne d'un fichier EXCEL
        /// </summary>
        /// <param name="iColumn">Index de la colonne voulue</param>
        /// <returns>Lien entre l'index d'une colonne et son nom sous EXCEL</returns>
        protected string getExcelColumn(int iColumn)
        {
            string[] sTab = {"A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z"};
            // At most two letters are produced, so anything above 26 + 26 * 26 = 702 (ZZ) returns
            // an empty string.
            if (iColumn > (sTab.Length + sTab.Length * sTab.Length)) return "";
            // For 0 or less, both parts come out as 0, so the result is an empty string.
            int iDiza = (iColumn - 1) / sTab.Length;
            int iUnit = (iColumn - 1) % sTab.Length + 1;
            string sRetour = "";
            if(iDiza >= 1) sRetour = sTab[iDiza - 1];
            if (iUnit >= 1) sRetour += sTab[iUnit - 1];
            return sRetour;
        }

        #endregion
    }
}
