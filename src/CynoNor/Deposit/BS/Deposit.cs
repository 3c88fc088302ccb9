/*
 * Loads deposit transactions from a versioned Excel workbook or from a semicolon-separated text
 * file, checks every line, and posts the accepted transactions to the TrackOnLine service in
 * batches. loadXls and loadCsv each reset the shared message list and the transaction dictionary,
 * which is keyed by transaction number. loadXls then passes each non-blank row through
 * extractXlsLineToTransactionV1103, and loadCsv passes each line through extractCsvLine and
 * extractDepositDetailToTransaction. Validation problems are stored as Error or Warning entries in
 * MessageList instead of being thrown, and a load returns false when any line fails. The rule
 * properties and Username must be set before a load, and sendTransactions must run after one
 * because it reads the dictionary that the load built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Reflection;

// Excel 
using Excel = My.Excel9.Interop;

using PelbeTix.Commons.Message;
using PelbeTix.CynoNor.Deposit.BO;

namespace PelbeTix.CynoNor.Deposit.BS
{
    /// <summary>
    /// Holds the state of one import: the sender number, the validation rules, the header and
    /// values of the current text line, the transactions built so far, and the messages to show.
    /// Each load replaces the transactions and messages of the previous call, and sending reuses
    /// the transactions of the last load.
    /// </summary>
    public class Deposit
    {
        /// <summary>
        /// Exclusive upper bound on the worksheet row numbers read by loadXls, so the last row that
        /// can be read is 19999.
        /// </summary>
        protected const int MAX_LINES = 20000;

        /// <summary>
        /// Sender depot number. For workbook imports it is set from outside and starts every
        /// transaction number. A text import overwrites it on each data line with that line's
        /// DepotNumber or an empty string, so after loadCsv it holds the value from the last line.
        /// </summary>
        protected string _sSenderNumber;
        public virtual string SenderNumber
        {
            get { return _sSenderNumber; }
            set { _sSenderNumber = value; }
        }

        /// <summary>
        /// Write-only. When set, loadXls reports the count of rows read so far once per row, so the
        /// worker must allow progress reporting or ReportProgress throws.
        /// </summary>
        public virtual BackgroundWorker BackgroundWorker
        {
            set { _BckgndWorker = value; }
        }

        /// <summary>
        /// Errors and warnings from the last load or send. Each of those calls clears the list
        /// first, so read it before making the next call.
        /// </summary>
        public virtual List<Base> MessageList
        {
            get { return _oMessageList; }
        }

        public virtual int TransactionsCount
        {
            // Gives zero before any load, because the dictionary is only created by loadXls or
            // loadCsv.
            get { return _oTransactionList == null ? 0 : _oTransactionList.Count; }
        }

        /// <summary>
        /// Quantity limit for workbook lines. A value of 0 is replaced by 9999 when the first
        /// non-empty row is parsed, and some articles allow four or five times this limit.
        /// </summary>
        public virtual int RulesMaxQty
        {
            set { _nRulesMaxQty = value; }
        }

        /// <summary>
        /// Day offset from now for the earliest accepted workbook date. Both date-range checks in
        /// extractXlsLineToTransactionV1103 run only while this value is non-zero; with -30, a date
        /// more than 30 days before the current time is rejected.
        /// </summary>
        public virtual int RulesMinOffsetDate
        {
            set { _nRulesMinOffsetDate = value; }
        }

        /// <summary>
        /// Day offset from now for the latest accepted workbook date; with 10, a date later than
        /// now plus 10 days is rejected.
        /// </summary>
        public virtual int RulesMaxOffsetDate
        {
            set { _nRulesMaxOffsetDate = value; }
        }

        /// <summary>
        /// When not empty, the name is written into the internal notes of each transaction built by
        /// either import.
        /// </summary>
        public virtual string Username
        {
            set { _sUsername = value; }
        }

        protected int _nRulesMaxQty = 0;
        protected int _nRulesMinOffsetDate = 0;
        protected int _nRulesMaxOffsetDate = 0;
        protected string _sUsername = "";

        protected BackgroundWorker _BckgndWorker = null;

        // contenu du GRN lu dans le fichier Excel 
        protected List<string> _oHeader = null;
        /// <summary>
        /// Fields of the current text data line, matched by position with _oHeader. loadNewColumns
        /// reads both lists to fill the extra columns.
        /// </summary>
        protected List<string> _oValues = null;
        
        /// <summary>
        /// Transactions under construction, keyed by transaction number. A workbook row whose
        /// number already exists is rejected, while text lines with the same number are merged into
        /// one transaction.
        /// </summary>
        protected Dictionary<string, Transaction> _oTransactionList = null;
        protected List<Base> _oMessageList = new List<Base>();

        /// <summary>
        /// Creates a new service client and returns whether the service answers.
        /// </summary>
        public bool testWebservice()
        {
            TrackOnLine oTrackOnLine = new TrackOnLine();
            return oTrackOnLine.isOnLine();
        }

        /// <summary>
        /// Runs the same isOnLine check as testWebservice and returns its result.
        /// </summary>
        public bool testAuthentification()
        {
            TrackOnLine oTrackOnLine = new TrackOnLine();
            return oTrackOnLine.isOnLine();
        }

        /// <summary>
        /// Looks up the current SenderNumber. It returns null when the lookup returns nothing or
        /// returns a location whose Number is empty.
        /// </summary>
        public string getLastSenderEmail()
        {
            TrackOnLine oTrackOnLine = new TrackOnLine();
            BO.Location oLocation = oTrackOnLine.getLocationByNumber(_sSenderNumber);
            if (oLocation != null && !String.IsNullOrEmpty(oLocation.Number))
                return oLocation.EmailAddress;
            return null;
        }

        /// <summary>
        /// Returns the name of a known location, or an empty string when the lookup finds nothing.
        /// extractDepositDetailToTransaction treats that empty string as an unknown depot number.
        /// </summary>
        public string getDepotNameFromTrackOnLineNr(string sDepotNr)
        {
            TrackOnLine oTrackOnLine = new TrackOnLine();
            BO.Location oLocation = oTrackOnLine.getLocationByNumber(sDepotNr);
            if (oLocation != null && !String.IsNullOrEmpty(oLocation.Number))
                return oLocation.Name;
            return "";
        }

        /// <summary>
        /// Splits at every semicolon, including one inside quotes. A doubled quote becomes an
        /// apostrophe, the remaining quotes are removed and each cell is trimmed, so "a""b";c gives
        /// a'b and c. A trailing semicolon adds a final empty cell.
        /// </summary>
        protected List<string> extractLine(string sLine)
        {
            List<string> oCells = new List<string>();

            char[] delimsCell = { ';' };
            string[] linesCSV = sLine.Split(delimsCell);
            foreach (string line in linesCSV)
                oCells.Add(line.Replace("\"\"", "'").Replace("\"", "").Trim());

            return oCells;
        }

        /// <summary>
        /// Turns a 1-based column index into Excel letters. For example 28 gives 27 / 26 = 1, so
        /// "A", and 27 % 26 + 1 = 2, so "B", which makes "AB".
        /// </summary>
        protected string getExcelColumn(int iColumn)
        {
            string[] aColumns = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
            // Indexes above 26 + 26 * 26 = 702 (ZZ) return an empty string.
            if (iColumn > aColumns.Length + aColumns.Length * aColumns.Length)
                return "";

            // Splits the zero-based index into a leading letter and a last letter. For 26, (26 -
            // 1) / 26 = 0 leaves no leading letter and (26 - 1) % 26 + 1 = 26 gives Z.
            int iFirstDigit = (iColumn - 1) / aColumns.Length;
            int iSecondDigit = (iColumn - 1) % aColumns.Length + 1;

            String sResult = "";
            if (iFirstDigit >= 1)
                sResult = aColumns[iFirstDigit - 1];
            if (iSecondDigit >= 1)
                sResult += aColumns[iSecondDigit - 1];
            return sResult;
        }

        /// <summary>
        /// Parses one workbook row, made of columns A to BZ joined with semicolons, into a
        /// transaction with article lines. Every check runs and adds its own message with the row
        /// number and column letter, so one row can report several errors. The transaction is
        /// stored only when no check failed.
        /// </summary>
        protected bool extractXlsLineToTransactionV1103(String input, int iLineNr)
        {
            List<string> values = extractLine(input);
            // Rows built by loadXls always hold 79 cells, so this rejection applies only to
            // shorter input strings.
            if (values.Count < 23)
            {
                _oMessageList.Add(new Error("Nombre de colonnes incorrect", iLineNr, ""));
                return false;
            }

            // A row with columns B, C, D and E all empty holds no transaction; it counts as a
            // success and adds nothing.
            if (String.IsNullOrEmpty(values[1]) && String.IsNullOrEmpty(values[2]) && String.IsNullOrEmpty(values[3]) && String.IsNullOrEmpty(values[4]))
                return true;



            Boolean bResult = true;

            // A missing reference in column C does not stop the row, so all of the row's errors
            // are reported together.
            string sRefTransaction = values[2];
            if( String.IsNullOrEmpty(sRefTransaction))
            {
                _oMessageList.Add(new Error("N° Bon non renseigné", iLineNr, "C"));
                bResult = false;
            }


            // Column B gives the destination location number, and column D is only used to report
            // that it is no longer accepted. The Excel error text #N/A counts as missing. When
            // both columns are empty, sLocationNr stays null and the transaction number gets an
            // empty middle part, such as 100__B7.
            string sLocationId = values[1];
            string sLocationBarCode = values[3];
            string sLocationNr = null;
            string sLocationBarcodeDisplay = "";

            if (!String.IsNullOrEmpty(sLocationId) && sLocationId != "#N/A")
            {
                sLocationBarcodeDisplay = sLocationId;
                sLocationNr = sLocationId;
            }
            else if (!String.IsNullOrEmpty(sLocationBarCode))
            {
                _oMessageList.Add(new Error("ID du magasin '" + sLocationBarCode + "' : Cette version du logiciel ne gère plus ce champ ", iLineNr, "D"));
                bResult = false;
            }

            // 5 transactions Date
            DateTime dtTransaction = DateTime.MinValue;
            char[] delimsFr = { '/' };
            // Column E is read as day/month/year, so 5/3/24 becomes 5 March 2024 after the
            // two-digit year is raised by 2000. Parts that are out of range, such as month 13,
            // make the DateTime constructor throw, and loadXls turns that into a read error for
            // the whole file.
            string[] dateFr = values[4].Split(delimsFr);
            int iDay, iMonth, iYear;
            if (dateFr.Length >= 3 && Int32.TryParse(dateFr[0], out iDay)
                && Int32.TryParse(dateFr[1], out iMonth)
                && Int32.TryParse(dateFr[2], out iYear))
            {
                if (iYear < 100)
                    iYear += 2000;
                dtTransaction = new DateTime(iYear, iMonth, iDay);
            }
            else
            {
                _oMessageList.Add(new Error("Format DateExp  incorrect", iLineNr, "E"));
                bResult = false;
            }
            // The comparison includes the current time of day. With an offset of -1 at 14:00,
            // yesterday's date at midnight is earlier than yesterday at 14:00 and is rejected. A
            // date that failed to parse stays at DateTime.MinValue and also fails this check.
            if (_nRulesMinOffsetDate != 0 && dtTransaction.CompareTo(DateTime.Now.AddDays(_nRulesMinOffsetDate)) < 0)
            {
                _oMessageList.Add(new Error("DateExp trop ancienne", iLineNr, "E"));
                bResult = false;
            }
            if (_nRulesMinOffsetDate != 0 && dtTransaction.CompareTo(DateTime.Now.AddDays(_nRulesMaxOffsetDate)) > 0)
            {
                _oMessageList.Add(new Error("DateExp trop éloignée", iLineNr, "E"));
                bResult = false;
            }

            // 6 counter part date
            DateTime dtTransactionCounterPart = DateTime.MinValue;

            // Column X holds an optional counterpart date, which goes through the same parsing and
            // range checks as column E.
            if (!String.IsNullOrEmpty(values[23]))
            {
                dateFr = values[23].Split(delimsFr);
                if (dateFr.Length >= 3 && Int32.TryParse(dateFr[0], out iDay)
                    && Int32.TryParse(dateFr[1], out iMonth)
                    && Int32.TryParse(dateFr[2], out iYear))
                {
                    if (iYear < 100)
                        iYear += 2000;
                    dtTransactionCounterPart = new DateTime(iYear, iMonth, iDay);
                }
                else
                {
                    _oMessageList.Add(new Error("Format Date Destinataire  incorrect", iLineNr, "X"));
                    bResult = false;
                }
                if (_nRulesMinOffsetDate != 0 && dtTransactionCounterPart.CompareTo(DateTime.Now.AddDays(_nRulesMinOffsetDate)) < 0)
                {
                    _oMessageList.Add(new Error("Date Destinataire trop ancienne", iLineNr, "X"));
                    bResult = false;
                }
                if (_nRulesMinOffsetDate != 0 && dtTransactionCounterPart.CompareTo(DateTime.Now.AddDays(_nRulesMaxOffsetDate)) > 0)
                {
                    _oMessageList.Add(new Error("Date Destinataire trop éloignée", iLineNr, "X"));
                    bResult = false;
                }
            }

            // The transaction number joins sender, destination and reference with underscores, so
            // 100, 200 and B7 give 100_200_B7. It serves both as the dictionary key and as the
            // number sent to the service.
            String sTransactionNumber = _sSenderNumber + "_" + sLocationNr + "_" + sRefTransaction;
            var transaction = new Transaction();
            transaction.TransactionNumber = sTransactionNumber;
            transaction.ReferenceNumber = sRefTransaction;
            transaction.FromLocationNumber = _sSenderNumber;
            transaction.ToLocationNumber = sLocationNr;
            // Every workbook line uses type code 150 and the status New.
            transaction.TypeCode = 150;
            transaction.StatusCode = Transaction.StatusCodeValues.New;
            transaction.DateTransaction = dtTransaction;
            // When no counterpart date is given, the transaction date is used for it as well.
            if (dtTransactionCounterPart != DateTime.MinValue)
                transaction.DateTransactionCounterpart = dtTransactionCounterPart;
            else
                transaction.DateTransactionCounterpart = dtTransaction;

            // Notes from column V are cut to 200 characters, and plates from column W are cut to
            // 30 characters.
            if (!String.IsNullOrEmpty(values[21]))
                transaction.Notes = values[21].Length > 200 ? values[21].Substring(0, 200) : values[21];

            if (!String.IsNullOrEmpty(values[22]))
                transaction.LicensePlate = values[22].Length > 30 ? values[22].Substring(0, 30) : values[22];

            if (!String.IsNullOrEmpty(_sUsername))
                transaction.InternalNotes = _sUsername;

            // A zero limit is replaced once and the new value is kept for later rows. The quantity
            // checks use a strict bound, so with 9999 the largest accepted value is 9998, or 39995
            // for columns that allow four times the limit.
            if (_nRulesMaxQty == 0)
                _nRulesMaxQty = 9999;

            int iQty = 0;
            // Each filled quantity column adds one article line, and empty columns add nothing.
            // Columns I, P and Q allow five times the limit; H, T, O and U allow four times; G, J,
            // K, L, M, N, R and S allow the limit itself. A value that does not parse or falls
            // outside that range is an error for its column.
            if (!String.IsNullOrEmpty(values[6]))
            {
                if (Int32.TryParse(values[6], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1000", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité CC Base incorrecte", iLineNr, "G"));
                    bResult = false;
                }
            }

            // Columns H and T both feed article 1001, and their quantities are added into one
            // item.
            if (!String.IsNullOrEmpty(values[7]) || !String.IsNullOrEmpty(values[19]))
            {
                var oItemDetail = new ItemDetail();
                oItemDetail.Number = "1001";
                if (!String.IsNullOrEmpty(values[7]))
                {
                    if (Int32.TryParse(values[7], out iQty) && _nRulesMaxQty * 4 > iQty && iQty >= 0)
                        oItemDetail.Quantity = iQty;
                    else
                    {
                        _oMessageList.Add(new Error("Quantité CC Montant incorrecte", iLineNr, "H"));
                        bResult = false;
                    }
                }

                iQty = 0;
                if (!String.IsNullOrEmpty(values[19]))
                {
                    // Column T is added to whatever column H stored, so 12 and 8 give one 1001
                    // line of 20. If column H failed, its quantity remains 0 and only T counts.
                    if (Int32.TryParse(values[19], out iQty) && _nRulesMaxQty * 4 > iQty && iQty >= 0)
                        oItemDetail.Quantity = iQty + oItemDetail.Quantity;
                    else
                    {
                        _oMessageList.Add(new Error("Quantité CC Montant incorrecte", iLineNr, "T"));
                        bResult = false;
                    }
                }
                transaction.TransactionItems.Add(oItemDetail);
            }

            if (!String.IsNullOrEmpty(values[8]))
            {
                if (Int32.TryParse(values[8], out iQty) && _nRulesMaxQty * 5 > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1002", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité CC étage incorrecte", iLineNr, "I"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[9]))
            {
                if (Int32.TryParse(values[9], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1005", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité CC Rehausse 33 incorrecte", iLineNr, "J"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[10]))
            {
                if (Int32.TryParse(values[10], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1007", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité CC Grille incorrecte", iLineNr, "K"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[11]))
            {
                if (Int32.TryParse(values[11], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1006", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité CC Rehausse 66 incorrecte", iLineNr, "L"));
                    bResult = false;
                }
            }

            // The article numbers do not follow column order: column M maps to 1020 and column N
            // to 1008. Keep this mapping when the workbook columns change.
            if (!String.IsNullOrEmpty(values[12]))
            {
                if (Int32.TryParse(values[12], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1020", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité Base CC plaque incorrecte", iLineNr, "M"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[13]))
            {
                if (Int32.TryParse(values[13], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1008", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité DC Base incorrecte", iLineNr, "N"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[14]))
            {
                if (Int32.TryParse(values[14], out iQty) && _nRulesMaxQty * 4 > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1009", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité DC Montant incorrecte", iLineNr, "O"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[15]))
            {
                if (Int32.TryParse(values[15], out iQty) && _nRulesMaxQty * 5 > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1010", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité DC Etage Bois incorrecte", iLineNr, "P"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[16]))
            {
                if (Int32.TryParse(values[16], out iQty) && _nRulesMaxQty * 5 > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1011", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité DC Etage Plastique incorrecte", iLineNr, "Q"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[17]))
            {
                if (Int32.TryParse(values[17], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1012", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité DC Rehausse Plastique incorrecte", iLineNr, "R"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[18]))
            {
                if (Int32.TryParse(values[18], out iQty) && _nRulesMaxQty > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1003", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité 1/2CC Base incorrecte", iLineNr, "S"));
                    bResult = false;
                }
            }

            if (!String.IsNullOrEmpty(values[20]))
            {
                if (Int32.TryParse(values[20], out iQty) && _nRulesMaxQty * 4 > iQty && iQty >= 0)
                {
                    transaction.TransactionItems.Add(new ItemDetail("1004", iQty));
                }
                else
                {
                    _oMessageList.Add(new Error("Quantité 1/2CC Etage incorrecte", iLineNr, "U"));
                    bResult = false;
                }
            }

            // A row whose quantities add up to zero is rejected. This includes a row where every
            // filled quantity is 0 and a row where every quantity failed to parse.
            int total = 0;
            foreach (ItemDetail oItemDetail in transaction.TransactionItems)
                total += oItemDetail.Quantity;
            if (total == 0)
            {
                _oMessageList.Add(new Error("Aucune quantité renseignée", iLineNr, ""));
                bResult = false;
            }


            // A duplicate number within one workbook is rejected, and the first occurrence stays
            // stored.
            if (_oTransactionList.ContainsKey(sTransactionNumber))
            {
                _oMessageList.Add(new Error("Le No de transaction existe déjà", iLineNr, ""));
                bResult = false;
            }

            // A row with any error is dropped entirely, so the dictionary holds only rows that
            // passed every check.
            if (bResult)
            {
                _oTransactionList.Add(sTransactionNumber, transaction);
            }

            return bResult;
        }

        /// <summary>
        /// Opens the workbook through the given Excel instance and requires cell F2 of the first
        /// sheet to read 11.03. It then parses rows from 9 onward until three blank rows in a row
        /// or the row limit. Any exception, including one raised while parsing a row, is rethrown
        /// wrapped with a French message, and the workbook is closed without saving in every case.
        /// </summary>
        public bool loadXls(Excel.ApplicationClass ExcelApp, String sFilePath)
        {
            String sVersion = "";
            Boolean bResult = true;

            Excel.Workbook wb = null;
            try
            {
                // Messages and transactions are reset before the file is opened, so nothing from
                // the previous file remains after this call.
                _oMessageList.Clear();

                _oTransactionList = new Dictionary<string, Transaction>();

                // Add DEPOSIT workbook
                wb = ExcelApp.Workbooks.Open(sFilePath, 0, false, 5,
                    Type.Missing, Type.Missing, false, Type.Missing,
                    Type.Missing, true, false,
                    Type.Missing, false);

                Excel.Sheets oSheets = wb.Sheets;
                Excel.Worksheet ws = (Excel.Worksheet)oSheets.get_Item(1);
                Excel.Range range1 = ws.get_Range("F2", Type.Missing);
                sVersion = range1.Text.ToString().Trim();
                // F2 is read as displayed text, so a culture that uses a comma separator shows
                // 11,03. Replacing the separator with a dot lets the comparison with 11.03 work in
                // any culture.
                sVersion = sVersion.Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
                if (sVersion != "11.03")
                {
                    // Returning here still runs the finally block, which closes the workbook.
                    _oMessageList.Add(new Error("Version du fichier non reconnu", 2, "E"));
                    return false;
                }

                // Counts consecutive rows that have no text in any cell.
                int iSilentLines = 0;
                // iRowCount counts the rows read and is what the worker's progress shows. Reading
                // stops at row 20000 at the latest.
                for (int iLine = 9, iRowCount = 0; iLine < MAX_LINES; iLine++, iRowCount++)
                {
                    if (_BckgndWorker != null)
                        _BckgndWorker.ReportProgress(iRowCount);


                    string sResult = "";
                    // Each row is read as the 78 cells A to BZ, and a semicolon is added after
                    // every cell. extractLine therefore yields 79 fields, the last one empty.
                    range1 = ws.get_Range("A" + iLine.ToString() + ":BZ" + iLine.ToString(), Type.Missing);
                    foreach (Excel.Range cell in range1.Cells)
                        if (cell.Text != null)
                            sResult += cell.Text.ToString().Trim() + ";";

                    // A non-empty row resets the count. If rows 20, 21 and 22 are blank, the scan
                    // stops after row 22.
                    if (sResult.Replace(";", "").Length == 0)
                        iSilentLines++;
                    else
                    {
                        iSilentLines = 0;
                        if (sVersion == "11.03")
                        {
                            // A failing row marks the load as failed, but reading continues so
                            // that the errors of every row are collected.
                            if (!extractXlsLineToTransactionV1103(sResult, iLine))
                                bResult = false;
                        }
                    }
                    if (iSilentLines >= 3)
                        break;
                }
            }
            catch (System.Exception e)
            {
                // The original exception stays attached as the inner exception.
                throw new Exception("Une erreur est survenue pendant la lecture du fichier (" + e.Message + ")", e);
            }
            finally
            {
                if (wb != null)
                    wb.Close(false, Type.Missing, Type.Missing);
            }

            return bResult;
        }

        /// <summary>
        /// Turns one parsed text line into an article line. The transaction is created the first
        /// time its number appears, and later lines with the same sender, destination and reference
        /// add items to it. Depot numbers are checked against the service, and status and type
        /// names are mapped to codes. Any rejected field adds one error and returns false before
        /// the dictionary changes, although the external source and number fields of oDetail may
        /// already have been rewritten.
        /// </summary>
        protected bool extractDepositDetailToTransaction(TransactionCSV oDetail, int iLineNr)
        {
            // on blanchit systematiquement le numero de depot 
            _sSenderNumber = "";
            // Because the shared sender number is reset for every line, a line without DepotNumber
            // falls back to its own external source and number instead of the previous line's
            // depot. A SenderID is moved into those external fields with the source lgi and is
            // then cleared.
            if (!String.IsNullOrEmpty(oDetail.SenderID))
            {
                oDetail.DepotExternalSource = "lgi";
                oDetail.DepotExternalNumber = oDetail.SenderID;
                oDetail.SenderID = "";
            }

            // on prend le numero de depot de l'expediteur si celui ci est reseigné
            if (!String.IsNullOrEmpty(oDetail.DepotNumber))
            {
                _sSenderNumber = oDetail.DepotNumber;

                // on verifie que l'identifiant Trackonline existe 
                string sName = getDepotNameFromTrackOnLineNr(_sSenderNumber);
                // Each DepotNumber costs one service lookup per line, and an unknown number
                // rejects the line.
                if (String.IsNullOrEmpty(sName))
                {
                    _oMessageList.Add(new Error("Identifiant DepotNumber inconnu : " + oDetail.DepotNumber, iLineNr, ""));
                    return false;
                }
            }

            // on recherche l'autre adresse, CustomerID si celui ci est reseigné
            string sDestLocationNumber = "";
            if (!String.IsNullOrEmpty(oDetail.CustomerID))
            {
                oDetail.DepotCounterPartExternalSource = "lgi";
                oDetail.DepotCounterPartExternalNumber = oDetail.CustomerID;
                oDetail.CustomerID = "";
            }

            // on prend le numero de depot du destinataire si celui ci est reseigné
            if (!String.IsNullOrEmpty(oDetail.DepotNumberCounterPart))
            {
                sDestLocationNumber = oDetail.DepotNumberCounterPart;

                // on verifie que l'identifiant Trackonline existe 
                string sName = getDepotNameFromTrackOnLineNr(sDestLocationNumber);
                if (String.IsNullOrEmpty(sName))
                {
                    _oMessageList.Add(new Error("Identifiant DepotNumberCounterPart inconnu : " + oDetail.DepotNumberCounterPart, iLineNr, ""));
                    return false;
                }
            }

            // Etat de la transaction - REGLE DE GESTION - etat par defaut "Nouveau"
            Transaction.StatusCodeValues statusCode;
            // Status names are matched after trimming and lower-casing, so " Shipped " gives
            // Shipped. An empty status means New, and any other text is an error.
            if (String.IsNullOrEmpty(oDetail.StatusId))
                statusCode = Transaction.StatusCodeValues.New;
            else
            {
                switch (oDetail.StatusId.Trim().ToLower())
                {
                    case "new":
                        statusCode = Transaction.StatusCodeValues.New;
                        break;
                    case "planned":
                        statusCode = Transaction.StatusCodeValues.Planned;
                        break;
                    case "declined":
                        statusCode = Transaction.StatusCodeValues.Declined;
                        break;
                    case "shipped":
                        statusCode = Transaction.StatusCodeValues.Shipped;
                        break;
                    case "confirmed":
                        statusCode = Transaction.StatusCodeValues.Confirmed;
                        break;
                    case "cancelled":
                        statusCode = Transaction.StatusCodeValues.Cancelled;
                        break;
                    case "inprogress":
                        statusCode = Transaction.StatusCodeValues.InProgress;
                        break;
                    case "executed":
                        statusCode = Transaction.StatusCodeValues.Executed;
                        break;
                    case "processed":
                        statusCode = Transaction.StatusCodeValues.Processed;
                        break;
                    default:
                        _oMessageList.Add(new Error("StatusId incorrect", iLineNr, ""));
                        return false;
                }
            }

            int iTypeValue = -1;
            if (String.IsNullOrEmpty(oDetail.TransactionType))
            {
                // With no type given, Declare (60) is used, the same code as "declare".
                iTypeValue = (int)Transaction.TypeCodesValues.Declare;    // pas d'action directe 
            }

            else
            {
                // Type names are matched without regard to case after trimming. A name outside the
                // fixed list is looked up by label in the shared type list, and the Id of that
                // entry gives the code.
                switch (oDetail.TransactionType.Trim().ToLower())
                {
                    case "startbalance":
                        iTypeValue = (int)Transaction.TypeCodesValues.StartBalance;
                        break;
                    case "externalstartbalance":
                        iTypeValue = (int)Transaction.TypeCodesValues.ExternalStartBalance;
                        break;
                    case "correction":
                        iTypeValue = (int)Transaction.TypeCodesValues.Correction;
                        break;
                    case "transfer":
                        iTypeValue = (int)Transaction.TypeCodesValues.Transfer;
                        break;
                    case "agreement":
                        iTypeValue = (int)Transaction.TypeCodesValues.Agreement;
                        break;
                    case "damaged":
                        iTypeValue = (int)Transaction.TypeCodesValues.Damaged;
                        break;
                    case "lost":
                        iTypeValue = (int)Transaction.TypeCodesValues.Lost;
                        break;
                    case "found":
                        iTypeValue = (int)Transaction.TypeCodesValues.Found;
                        break;
                    case "order":
                        iTypeValue = (int)Transaction.TypeCodesValues.Order;
                        break;
                    case "collection":
                        iTypeValue = (int)Transaction.TypeCodesValues.Collection;
                        break;
                    case "declare":
                        iTypeValue = (int)Transaction.TypeCodesValues.Declare;
                        break;
                    case "return":
                        iTypeValue = (int)Transaction.TypeCodesValues.Return;
                        break;
                    case "returndelivered":
                        iTypeValue = (int)Transaction.TypeCodesValues.ReturnDelivered;
                        break;
                    case "interdepottransfer":
                        iTypeValue = (int)Transaction.TypeCodesValues.InterDepotTransfer;
                        break;
                    case "intradepottransfer":
                        iTypeValue = (int)Transaction.TypeCodesValues.IntraDepotTransfer;
                        break;
                    case "exchange":
                        iTypeValue = (int)Transaction.TypeCodesValues.Exchange;
                        break;
                    case "purchase":
                        iTypeValue = (int)Transaction.TypeCodesValues.Purchase;
                        break;
                    case "sale":
                        iTypeValue = (int)Transaction.TypeCodesValues.Sale;
                        break;
                    case "unknown":
                        iTypeValue = (int)Transaction.TypeCodesValues.Unkonwn;
                        break;
                    default:
                        bool bFoundType = false;
                        // The loop does not stop at the first match, so when several labels match,
                        // the Id of the last one is used. An Id that does not parse leaves the
                        // code at 0.
                        for (int i = 0; i < Variables.getSingleton()._ListTransactionTypes.Count; i++)
                        {
                            if (String.Compare(oDetail.TransactionType.Trim(), Variables.getSingleton()._ListTransactionTypes[i].Label, true) == 0)
                            {
                                Int32.TryParse(Variables.getSingleton()._ListTransactionTypes[i].Id, out iTypeValue);
                                bFoundType = true;
                            }
                        }
                        if (!bFoundType)
                        {
                            _oMessageList.Add(new Error("TransactionType '" + oDetail.TransactionType.Trim() + "'incorrect", iLineNr, ""));
                            return false;
                        }
                        break;
                }
            }
            // A TypeTransac of R overrides any type chosen above with code 150, the same code that
            // workbook lines use.
            if (!String.IsNullOrEmpty(oDetail.TypeTransac) && oDetail.TypeTransac.Trim() == "R")
            {
                iTypeValue = 150;
            }

            // Verification des champs minimum obligatoires pour avoir une transaction correcte
            if (String.IsNullOrEmpty(oDetail.RefTransac))
            {
                _oMessageList.Add(new Error("RefTransac non renseigné", iLineNr, ""));
                return false;
            }

            // on choisit l'adresse expediteur avec prioritairement celle extraite du fichier
            string sFromLocationNumber = _sSenderNumber;
            // Without a DepotNumber, the sender part becomes the external source followed by the
            // external number, so a SenderID of 55 gives lgi55.
            if (String.IsNullOrEmpty(sFromLocationNumber))
                sFromLocationNumber = oDetail.DepotExternalSource + oDetail.DepotExternalNumber;

            // on choisit l'adresse receveur avec prioritairement celle extraite du fichier
            string sToLocationNumber = sDestLocationNumber;
            // The destination part falls back the same way. Sender 100, destination lgi77 and
            // reference R1 give the number 100_lgi77_R1.
            if (String.IsNullOrEmpty(sToLocationNumber))
                sToLocationNumber = oDetail.DepotCounterPartExternalSource + oDetail.DepotCounterPartExternalNumber;

            // regle de gestion constituer le n° d'ordre transaction  FROMADRESS + TOADRESS + REF
            var sTransactionNumber = sFromLocationNumber + "_" + sToLocationNumber + "_" + oDetail.RefTransac;

            // Both DateTime.MinValue and DateTime.MaxValue mean no date was given, and either one
            // rejects the line.
            if (oDetail.DateTransac == DateTime.MinValue || oDetail.DateTransac == DateTime.MaxValue)
            {
                _oMessageList.Add(new Error("DateTransac non renseigné", iLineNr, ""));
                return false;
            }

            // maintenent on verfi que la transaction n'existe pas 
            Transaction transaction = null;
            // Only the first line with a given number sets the header fields. Later lines with the
            // same number keep those values and only add an item.
            if (!_oTransactionList.ContainsKey(sTransactionNumber))
            {
                transaction = new Transaction();
                // The location numbers hold only depot numbers that passed the service check and
                // may be empty; the external source and number are stored next to them.
                transaction.FromLocationNumber = _sSenderNumber;
                transaction.ToLocationNumber = sDestLocationNumber;
                transaction.FromLocation_ExternalSource = oDetail.DepotExternalSource;
                transaction.FromLocation_ExternalNumber = oDetail.DepotExternalNumber;
                transaction.ToLocation_ExternalSource = oDetail.DepotCounterPartExternalSource;
                transaction.ToLocation_ExternalNumber = oDetail.DepotCounterPartExternalNumber;

                transaction.TransactionNumber = sTransactionNumber;
                transaction.ReferenceNumber = oDetail.RefTransac;
                transaction.DateTransaction = oDetail.DateTransac;
                transaction.TypeCode = iTypeValue;
                transaction.StatusCode = statusCode;
                if (oDetail.DateCounterPart != DateTime.MinValue)
                    transaction.DateTransactionCounterpart = oDetail.DateCounterPart;
                else
                    transaction.DateTransactionCounterpart = oDetail.DateTransac;

                if (!String.IsNullOrEmpty(oDetail.LicensePlate))
                    transaction.LicensePlate = oDetail.LicensePlate;
                if (!String.IsNullOrEmpty(oDetail.TransporterNumber))
                    transaction.TrailerNumber = oDetail.TransporterNumber;

                if (!String.IsNullOrEmpty(oDetail.NotesExternal))
                    transaction.Notes = oDetail.NotesExternal;
                // Carrier is added after a space even when there are no notes, so a carrier X
                // alone gives the notes " X".
                if (!String.IsNullOrEmpty(oDetail.Carrier))
                    transaction.Notes += " " + oDetail.Carrier;

                if (!String.IsNullOrEmpty(oDetail.NotesInternal))
                    transaction.InternalNotes = oDetail.NotesInternal;
                // The space is added only when internal notes already exist, so notes N and user U
                // give "N U", while U alone gives "U".
                if (!String.IsNullOrEmpty(_sUsername))
                    transaction.InternalNotes += (String.IsNullOrEmpty(transaction.InternalNotes) ? "" : " ") + _sUsername;

                // V3 aout 2018 ajout des champs New
                if (!String.IsNullOrEmpty(oDetail.DocumentNumber))
                    transaction.DocumentNumber = oDetail.DocumentNumber;
                if (!String.IsNullOrEmpty(oDetail.ContractorNumber))
                    transaction.Contractor = oDetail.ContractorNumber;
                if (!String.IsNullOrEmpty(oDetail.CarrierNumber))
                    transaction.Carrier = oDetail.CarrierNumber;
                if (!String.IsNullOrEmpty(oDetail.TransactionTripNumber))
                    transaction.TransactionTripNumber = oDetail.TransactionTripNumber;
                if (!String.IsNullOrEmpty(oDetail.DockNumber))
                    transaction.DockNumber = oDetail.DockNumber;
                if (!String.IsNullOrEmpty(oDetail.Area))
                    transaction.Area = oDetail.Area;
            }
            else
            {
                // The key was found just above, so this lookup is expected to succeed, and the
                // exception only reports that the two lookups disagree.
                if (!_oTransactionList.TryGetValue(sTransactionNumber, out transaction))
                    throw new Exception("Erreur interne : n° Transaction = " + sTransactionNumber);
            }

            var item = new ItemDetail();

            // The codes RCC, MNT, ETAGE, DCC, DETAGE and REH map to 1000 through 1005 in that
            // order. A numeric ID is normalised through int parsing, so 0042 becomes 42. Any other
            // text is an error.
            switch (oDetail.ArticleID.ToUpper().Trim())
            {
                case "RCC":
                    item.Number = "1000";
                    break;
                case "MNT":
                    item.Number = "1001";
                    break;
                case "ETAGE":
                    item.Number = "1002";
                    break;
                case "DCC":
                    item.Number = "1003";
                    break;
                case "DETAGE":
                    item.Number = "1004";
                    break;
                case "REH":
                    item.Number = "1005";
                    break;
                default:
                    int nResult = 0;
                    if (Int32.TryParse(oDetail.ArticleID.Trim(), out nResult))
                    {
                        item.Number = Convert.ToString(nResult);
                        break;
                    }
                    _oMessageList.Add(new Error("ArticleID incorrect", iLineNr, ""));
                    return false;
            }
            // No RulesMaxQty check applies to text lines; the quantity is taken exactly as parsed.
            item.Quantity = oDetail.Quantity;

            transaction.TransactionItems.Add(item);

            // Extra columns come from the current line's header and values. For a transaction
            // spread over several lines, each line overwrites the columns it holds, so the values
            // of the last line remain.
            loadNewColumns(ref transaction, _oHeader, _oValues);

            // Assigning by key adds a new transaction, or stores the same object again for an
            // existing one.
            _oTransactionList[sTransactionNumber] = transaction;
            return true;
        }

        /// <summary>
        /// Accepts the header when every non-empty name, upper-cased and trimmed, is either a
        /// TransactionCSV field name or one of the shared extra column names. Each unknown name
        /// adds an error that is placed on the first line of the file and names the header as its
        /// column.
        /// </summary>
        protected bool VerifyHeaders(ref List<string> oFileHeader)
        {
            var oRef = new TransactionCSV();
            var oRefValues = oRef.giveFieldnames();
            var oHeaderClass = new ArrayList();
            foreach (var sHeader in oRefValues)
                oHeaderClass.Add(sHeader.ToUpper());

            bool bResult = true;
            foreach (var sHeader in oFileHeader)
                if (sHeader.Trim().Length > 0 && !oHeaderClass.Contains(sHeader.Trim().ToUpper()) && !Variables.getSingleton()._ListTransactionNewColumns.Contains(sHeader.Trim().ToUpper()))
                {
                    bResult = false;
                    _oMessageList.Add(new Error("Colonne " + sHeader + " non reconnue", 1, sHeader));
                }
            return bResult;
        }

        /// <summary>
        /// For each extra column the transaction knows, looks up its upper-cased name in the
        /// header. When the name is found, the column is marked present and the value at the same
        /// position is copied. The header list was upper-cased by extractCsvLine, which is why the
        /// name is upper-cased too.
        /// </summary>
        protected void loadNewColumns(ref Transaction oDetail, List<string> oCatalogHeaderList, List<string> oCatalogHeaderValues)
        {
            for (int i = 0; i < oDetail.NamesOfNewColumns.Count; i++)
            {
                int iPos = oCatalogHeaderList.IndexOf(oDetail.NamesOfNewColumns[i].Trim().ToUpper());
                if (iPos >= 0)
                {
                    oDetail.PresencesOfNewColumns[i] = true;
                    oDetail.ValuesOfNewColumns[i] = oCatalogHeaderValues[iPos];
                }
            }

        }

        /// <summary>
        /// Handles one non-blank text line. The first one becomes the header and is checked; each
        /// later line replaces oDetail with a new TransactionCSV loaded from the header and the
        /// values. It returns false for a rejected header, a field count mismatch or load errors,
        /// while warnings are recorded without failing. After the header line, oDetail is left
        /// unchanged.
        /// </summary>
        protected bool extractCsvLine(ref TransactionCSV oDetail, string input, int iLineNr)
        {
            bool bResult = true;

            // The first non-blank line is read as the header: each load starts with no header.
            // Blank lines are skipped before this call but still counted in iLineNr.
            if (_oHeader == null)
            {
                // The header is upper-cased here, so name lookups elsewhere must upper-case as
                // well. If the header is rejected, it stays set and later lines are still parsed
                // against it.
                _oHeader = extractLine(input.ToUpper());
                if (!VerifyHeaders(ref _oHeader))
                    return false;
            }
            else
            {
                _oValues.Clear();
                _oValues = extractLine(input);
                // A text field containing a line break splits one record across two physical
                // lines, each with fewer fields than the header, which shows up here as a
                // mismatch.
                if (_oHeader.Count != _oValues.Count)
                {
                    bResult = false;
                    _oMessageList.Add(new Error("Nb champs incorrects. Vérifiez qu'il n'y a pas de retours chariots intempestifs dans les zones de texte.", iLineNr, ""));
                    return false;
                }

                oDetail = new TransactionCSV();
                // On load errors, oDetail is still replaced. loadCsv skips converting it because
                // this method returns false.
                if (!oDetail.load(_oHeader, _oValues))
                {
                    bResult = false;
                    foreach (KeyValuePair<string, string> sError in oDetail.ErrorList)
                        _oMessageList.Add(new Error(sError.Value, iLineNr, sError.Key));
                }
                foreach (KeyValuePair<string, string> sWarning in oDetail.WarningList)
                    _oMessageList.Add(new Warning(sWarning.Value, iLineNr, sWarning.Key));
            }

            return bResult;
        }

        /// <summary>
        /// Reads the file line by line using the UTF-8 default of File.OpenText. Every physical
        /// line is numbered from 1, blank ones included, so messages match the file's own line
        /// numbers. An IOException is rethrown with a French message, other exceptions propagate,
        /// and an out-of-memory condition is logged to a file and returns false.
        /// </summary>
        public bool loadCsv(String sFilePath)
        {
            StreamReader file = null;

            Boolean bResult = true;
            try
            {
                _oMessageList.Clear();

                // The header is cleared so that the first non-blank line of this file is taken as
                // the header again.
                _oHeader = null;
                _oValues = new List<string>();
                _oTransactionList = new Dictionary<string, Transaction>();

                TransactionCSV oDetail = null;

                file = System.IO.File.OpenText(sFilePath);

                string szReadLine = null;
                int iLineNr = 1;
                while ((szReadLine = file.ReadLine()) != null)
                {
                    // A line is converted only when extractCsvLine succeeded and left a detail
                    // that is not null and not reported as empty. After the header line, oDetail
                    // is still null, so the header line is never converted.
                    if (szReadLine.Trim().Length != 0)
                    {
                        // extraction des champs de la ligne 
                        if (!extractCsvLine(ref oDetail, szReadLine, iLineNr))
                            bResult = false;
                        else if (oDetail != null && !oDetail.isEmpty())
                        {
                            // extractDepositDetailToTransaction peut potentiellement ajouter des erreurs 
                            if (!extractDepositDetailToTransaction(oDetail, iLineNr))
                                bResult = false;
                        }
                    }

                    // The counter also advances on blank lines, which keeps message numbers
                    // aligned with the file.
                    iLineNr++;
                }
            }
            catch (OutOfMemoryException oo)
            {
                Exception ee = oo;
                do
                {
                    // Each exception in the inner chain is appended to OutOfMemoryException.txt in
                    // the current directory, one entry per exception.
                    File.AppendAllText("OutOfMemoryException.txt", DateTime.Now.ToLongDateString() + " : " + ee.Message + "/" + ee.StackTrace);
                    ee = ee.InnerException;
                } while (ee != null);

                return false;
            }
            catch (IOException i)
            {
                throw new Exception("Fichier inaccessible, vérifier qu'il existe et qu'il n'est pas ouvert par une autre application !", i);
            }
            finally
            {
                // Runs on every exit path, so the file is released even when reading throws.
                if (file != null) file.Close();
                if (file != null) file.Dispose();
                file = null;
            }

            return bResult;
        }

        /*
         * Send transaction trackOnLine 
         * return false if there is at least one error 
         */
        public bool sendTransactions()
        {
            // Sends all loaded transactions in batches of 40 through one service client. A failure
            // in one batch is recorded and the next batch still goes out, so a false result can
            // mean that some batches were accepted.
            bool bResult = true;

            int iBatchSize = 40;

            // Clearing here removes the load warnings, so afterwards the list holds only the
            // results of sending.
            _oMessageList.Clear();

            var aoTransaction = new List<Transaction>();

            // The dictionary values are copied into a list so that batches can be cut by index.
            foreach (Transaction transaction in _oTransactionList.Values)
                aoTransaction.Add(transaction);

            var oTrackOnLine = new TrackOnLine();

            // Batch count is Count / 40 rounded up, so 85 transactions give three batches of 40, 40
            // and 5, sent in dictionary order, and 40 give one.
            for (int j = 0; j < (aoTransaction.Count + iBatchSize - 1) / iBatchSize; j++)
            {
                var aoTransactions = new List<Transaction>();

                // Index i + j * iBatchSize picks the j-th slice of 40; the bound on Count keeps the
                // last slice short instead of reading past the end.
                for (int i = 0; i < iBatchSize && (i + j * iBatchSize) < aoTransaction.Count; i++)
                    aoTransactions.Add(aoTransaction[i + j * iBatchSize]);

                try
                {
                    var oResultBatch = oTrackOnLine.postTransactions(aoTransactions);
                    // An unfinished batch is reported with its GUID but does not set the result to
                    // false.
                    if (oResultBatch.NotFinished)
                        _oMessageList.Add(new Error("Le Webservice TrackOnLine n'a pas terminé le traitement no " + oResultBatch.BatchGUID + ", contactez CynoNor", -1, ""));
                    else
                    {
                        if (oResultBatch.HasErrors)
                        {
                            foreach (ResultItem oResultItem in oResultBatch.ResultItems)
                            {
                                // An item counts as failed when it is flagged or has a non-zero
                                // error code. The code is also used as a key into ErrorLabel to
                                // show its label, giving for example " Transaction n° X : Erreur
                                // n° 12 (label) ".
                                if (oResultItem.Failed || oResultItem.Error != 0)
                                {
                                    string sMsg = " Transaction n° " + oResultItem.Number;
                                    sMsg += " : Erreur n° " + oResultItem.Error + " (" + oTrackOnLine.ErrorLabel[oResultItem.Error.ToString()] + ") ";
                                    if (!String.IsNullOrEmpty(oResultItem.ResultMessage))
                                        sMsg += " " + oResultItem.ResultMessage;
                                    _oMessageList.Add(new Error(sMsg, -1, ""));
                                    bResult = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception from one batch is logged and added as a message, and the loop
                    // moves on to the next batch.
                    MyGeneralLogger.Exception(e);
                    _oMessageList.Add(new Error(e.Message, -1, ""));
                    bResult = false;
                }
            }

            return bResult;
        }
    }
}
