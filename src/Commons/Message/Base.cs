namespace PelbeTix.Commons.Message
{
    /// <summary>
    /// Common shape for error and warning messages: the text plus where it was found (line, field
    /// and sheet). All four values can be changed after construction.
    /// </summary>
    public class Base
    {
        #region Variables
        protected string _sMessage = "";
        protected int _nLineNr = 0;
        protected string _sField = "";
        /// <summary>
        /// Zero is the sheet number given by the three-argument constructors of Error and Warning.
        /// </summary>
        protected int _iSheetNr = 0;
 
        #endregion
        #region Constructeurs
        public Base(string sMessage, int nLineNr, string sField, int iSheetNr)
        {
            _sMessage = sMessage;
            _nLineNr = nLineNr;
            _sField = sField;
            _iSheetNr = iSheetNr;
        }
        #endregion
        #region Getters/setters

        /// <summary>
        /// Obtient ou définit le message.
        /// </summary>
        /// <value>Le message.</value>
        public virtual string Message
        {
            get{ return _sMessage;}
            set{ _sMessage = value;}
        }

        /// <summary>
        /// Obtient ou définit le numéro de ligne.
        /// </summary>
        /// <value>Le numéro de ligne.</value>
        public virtual int LineNr
        {
            get{ return _nLineNr;}
            set{ _nLineNr = value;}
        }

        /// <summary>
        /// Obtient ou définit le champ.
        /// </summary>
        /// <value>Le champ.</value>
        public virtual string Field
        {
            get{ return _sField;}
            set{ _sField = value;}
        }

        /// <summary>
        /// Obtient ou définit le numéro de la feuille.
        /// </summary>
        /// <value>Le numéro de la feuille.</value>
        public virtual int SheetNr
        {
            get { return _iSheetNr; }
            set { _iSheetNr = value; }
        }
 
        #endregion
    }
}
