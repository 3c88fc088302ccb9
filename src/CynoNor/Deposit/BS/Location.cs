/*
 * Reads location records from a semicolon-separated text file or from the first sheet of an Excel
 * workbook, then posts them to the TrackOnLine service in batches of 50. Both loaders reset the
 * header, the current values, the location dictionary and the message list. They then pass each
 * non-blank line, as semicolon-joined text, to extractCsvLine. That method checks the first such
 * line as the header and turns every later line into a BO.Location. Records are kept by Number, so
 * a later line with the same Number replaces an earlier one. sendLocations must follow a
 * successful load, because it reads the dictionary and reuses the stored header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
using System.Reflection;
using My.Excel9.Interop;
using log4net;

namespace PelbeTix.CynoNor.Deposit.BS
{
    /// <summary>
    /// Read the csv or xls file and send it to CynoNor
    /// </summary>
    public class Location
    {
        /// <summary>
        /// Returns false when the header is rejected, when the field count differs from the header,
        /// or when BO.Location.load fails. For a header line oDetail is left as it was, and
        /// warnings are recorded even for a line that failed to load.
        /// </summary>
        protected bool extractCsvLine(ref BO.Location oDetail, string input, int iLineNr)
        {
            bool bResult = true;

            // The first non-blank line is always treated as the header: each load starts with no
            // header. Blank lines still advance iLineNr, so line numbers stay those of the file.
            if (_oHeader == null)
            {
                _oHeader = extractLine(input.ToUpper());
                if (!VerifyHeaders(ref _oHeader))
                    return false;
            }
            else
            {
                _oValues.Clear();
                _oValues = extractLine(input);

                // extractLine splits on every ';', including one inside a quoted text field, so
                // such a field yields one field too many and the whole line is rejected.
                if (_oHeader.Count != _oValues.Count)
                {
                    bResult = false;
                    _oMessageList.Add(new Commons.Message.Error("Nb champs incorrects. Vérifiez qu\'il n\'y a pas de retours chariots intempestifs dans les zones de texte.", iLineNr, ""));
                    return false;
                }

                // A fresh object per data line; loadNewColumns must run before load so the extra
                // columns are already filled in.
                oDetail = new BO.Location() ;
                loadNewColumns(ref oDetail, _oHeader, _oValues);
                if (!oDetail.load(_oHeader, _oValues))
                {
                    bResult = false;
                    foreach (KeyValuePair<string, string> oError in oDetail.ErrorList)
                        _oMessageList.Add(new Commons.Message.Error(oError.Value, iLineNr, oError.Key));

                }
                foreach (KeyValuePair<string, string> oWarning in oDetail.WarningList)
                    _oMessageList.Add(new Commons.Message.Warning(oWarning.Value, iLineNr, oWarning.Key));
            }
            return bResult;
        }

        /// <summary>
        /// Used only by loadXls, where the row loop stops at row 19999; CSV files have no line
        /// limit.
        /// </summary>
        protected const int MAX_LINES = 20000;

        /// <summary>
        /// Splits on ';', turns each doubled quote into an apostrophe, drops the remaining quotes
        /// and trims. Example: "a ""b""" becomes "a 'b'" after the first replace and a 'b' after
        /// the second.
        /// </summary>
        protected List<string> extractLine(string sLine)
        {
            List<string> aResult = new List<string>();

            char[] aDelimiter = { ';' };
            string[] aFields = sLine.Split(aDelimiter);

            foreach (string sField in aFields)
                aResult.Add(sField.Replace("\"\"","\'").Replace("\"", "").Trim());

            return aResult;
        }



        /// <summary>
        /// Get the columns of an Execel sheet in ABC...translation from 1,2,3 to ABC...
        /// </summary>
        /// <param name="iColumn">A column nr</param>
        /// <returns>the translatd column nr</returns>
        protected string getExcelColumn(int iColumn)
        {
            string[] aColumn = { "A","B","C","D","E","F","G","H","I","J","K","L","M","N","O","P","Q","R","S","T","U","V","W","X","Y","Z" };

            // Only one- and two-letter names are built. Any column above 26+26*26 = 702 (ZZ)
            // returns an empty string.
            if (iColumn > (aColumn.Length + aColumn.Length * aColumn.Length))
                return "";

            // Example 28: iColA = 27/26 = 1 and iColB = 27%26+1 = 2, giving "AB"; 26 gives iColA 0
            // and iColB 26, so just "Z".
            int iColA = (iColumn - 1) / aColumn.Length;
            int iColB = (iColumn - 1) % aColumn.Length + 1;

            string sColumn = "";
            if (iColA >= 1)
                sColumn = aColumn[iColA-1];
            if (iColB >= 1)
                sColumn += aColumn[iColB-1];

            return sColumn;
        }

        protected BackgroundWorker _BckgndWorker = null;
        /// <summary>
        /// Null until the first non-blank line of a load; it holds the upper-cased header names in
        /// file order.
        /// </summary>
        protected List<string> _oHeader = null;
        /// <summary>
        /// Holds the fields of the last data line and is replaced by each call to extractLine.
        /// </summary>
        protected List<string> _oValues = null;

        /// <summary>
        /// Keyed by BO.Location.Number; null before any load, which is why TransactionsCount checks
        /// it.
        /// </summary>
        protected Dictionary<string, BO.Location> _oLocationList = null;
        /// <summary>
        /// Errors and warnings carry the file line number, or -1 for messages raised while sending.
        /// </summary>
        protected List <Commons.Message.Base> _oMessageList = new List<Commons.Message.Base>();

        public virtual List<Commons.Message.Base> MessageList { get { return _oMessageList; } }

        public virtual BackgroundWorker BackgroundWorker { set { _BckgndWorker = value; } }
        public virtual int TransactionsCount { get { return (_oLocationList == null)? 0 : _oLocationList.Count; } }

        public bool testWebservice()
        {
            TrackOnLine oTrack = new TrackOnLine();
            return oTrack.isOnLine();
        }


        /// <summary>
        /// Runs the same isOnLine check as testWebservice.
        /// </summary>
        public bool testAuthentification()
        {
            TrackOnLine oTrack = new TrackOnLine();
            return oTrack.isOnLine();
        }

        /// <summary>
        /// Load the Excel sheet and populates _oLocationList
        /// </summary>
        /// <param name="ExcelApp">A pointer into the Excel environment</param>
        /// <param name="sFilePath">Path and name of the Excel doc</param>
        public bool loadXls(ApplicationClass ExcelApp, string sFilePath)
        {
            bool bResult = true;
            Workbook oWb = null;

            // Every load starts from an empty state, so the header is looked for again in the new
            // file.
            _oMessageList.Clear();
            _oHeader = null;
            _oValues = new List<string>();
            _oLocationList = new Dictionary<string, BO.Location>();

            try
            {
                oWb = ExcelApp.Workbooks.Open(sFilePath, 0, false, 5, Missing.Value, Missing.Value, false, Missing.Value, Missing.Value, true, false, Missing.Value, false );
                Sheets oSheets = oWb.Sheets;
                // Only the first worksheet is read.
                Worksheet oSheet = (Worksheet)oSheets.get_Item(1);

                BO.Location oDetail = null;

                int iLineNrEmpty = 0;
                // iLine is the 1-based sheet row, while i, one less, is passed straight to
                // ReportProgress as the progress value.
                for (int iLine = 1, i=0; iLine < MAX_LINES; iLine++ , i++)
                {
                    if (_BckgndWorker != null)
                        _BckgndWorker.ReportProgress(i);

                    string sLine = "";
                    // Reads columns A to BZ, 78 cells per row.
                    Range rgLine = oSheet.get_Range("A" + iLine.ToString() + ":BZ" + iLine.ToString(), Missing.Value);

                    
                    // Each cell adds its text and a ';', blank cells included, so a full row gives
                    // 78 separators and 79 fields, the last one empty. The header and the data
                    // rows therefore split into the same number of fields.
                    foreach (Range rgCell in rgLine.Cells)
                    {
                        if (rgCell.Text != null)
                            sLine += rgCell.Text.ToString().Trim() + ";";
                    }

                    // Blank rows before the header also count here; three blank rows at the top
                    // end the read with nothing loaded and a true result.
                    if (sLine.Replace(";", "").Length == 0)
                        iLineNrEmpty++;
                    else
                    {
                        iLineNrEmpty = 0;
                        if (!extractCsvLine(ref oDetail, sLine, iLine))
                            bResult = false;
                        else if (oDetail != null && !oDetail.isEmpty())
                        {
                            // Overwrite the location if it exists
                            _oLocationList[oDetail.Number] = oDetail;
                        }
                    }

                    // Three blank rows in a row end the read. For example, if rows 5, 6 and 7 are
                    // blank, the loop stops at row 7 and row 8 is never read.
                    if (iLineNrEmpty >= 3)
                        break;
                }
            }
            catch(Exception e)
            {
                // Any failure, including one raised while parsing a row, is rethrown with a French
                // message and the original as inner exception.
                throw new Exception("Une erreur est survenue pendant la lecture du fichier (" + e.Message + ")", e);
            }
            finally 
            {
                // The workbook is closed without saving, whether or not the read succeeded.
                if (oWb != null)
                    oWb.Close(false, Missing.Value, Missing.Value);
            }

            return bResult;
        }

        /// <summary>
        /// Verify that the header is the same content the *.csv file that is in the BO.Location class
        /// </summary>
        protected bool VerifyHeaders(ref List<string> oFileHeader)
        {
            PelbeTix.CynoNor.Deposit.BO.Location oLocation = new BO.Location();
            // The accepted names come from BO.Location.giveFieldnames and are upper-cased for a
            // case-insensitive match.
            List<string> aStaticNames = oLocation.giveFieldnames();

            ArrayList aFieldsAccepted = new ArrayList();
            foreach (string sAcceptedField in aStaticNames)
                aFieldsAccepted.Add(sAcceptedField.ToUpper());

            bool bResult = true;

            foreach (string sField in oFileHeader)
            {
                // Blank header cells are skipped, which also covers the trailing empty field from
                // Excel rows. A name passes if it is a standard field or appears in
                // _ListLocationNewColumns.
                if (sField.Trim().Length > 0 && !aFieldsAccepted.Contains(sField.Trim().ToUpper()) && !Variables.getSingleton()._ListLocationNewColumns.Contains(sField.Trim().ToUpper()))
                {
                    bResult = false;
                    _oMessageList.Add(new Commons.Message.Error("Colonne " + sField + " non reconnue", 1, sField));
                }
            }

            return bResult;
        }

        protected void loadNewColumns(ref BO.Location oDetail, List<string> oCatalogHeaderList, List<string> oCatalogHeaderValues)
        {
            for (int i = 0; i < oDetail.NamesOfNewColumns.Count; i++)
            {
                // The header was upper-cased when read, so the name is upper-cased before the
                // lookup. The field counts already match, so j is also a valid index into the
                // values.
                int j = oCatalogHeaderList.IndexOf(oDetail.NamesOfNewColumns[i].Trim().ToUpper());
                // A new column missing from the file leaves its presence flag and value untouched.
                if (j < 0)
                    continue ;

                oDetail.PresencesOfNewColumns[i] = true ;
                oDetail.ValuesOfNewColumns[i] = oCatalogHeaderValues[j];
            }
        }

        /// <summary>
        /// Load a *.csv file
        /// </summary>
        /// <param name="sFilePath">Path and name of the csv doc</param>
        public bool loadCsv(string sFilePath)
        {
            StreamReader oReader = null;
            bool bResult = true;

            _oMessageList.Clear();

            _oHeader = null;
            _oValues = new List<string>();
            _oLocationList = new Dictionary<string, BO.Location>();

            try
            {
                BO.Location oDetail = null;
                // File.OpenText reads the file as UTF-8.
                oReader = File.OpenText(sFilePath);

                string sLine = null;
                int iLineNr = 1;
                while ((sLine = oReader.ReadLine()) != null)
                {
                    // Blank lines are skipped but still counted, so reported line numbers match
                    // the file.
                    if (sLine.Trim().Length == 0)
                    {
                    }
                    else if (!extractCsvLine(ref oDetail, sLine, iLineNr))
                        bResult = false;
                    else if (oDetail != null && !oDetail.isEmpty())
                    {
                       // Overwrite the location if it exists
                        _oLocationList[oDetail.Number] = oDetail;
                    }
                    iLineNr++;
                }
            }
            catch (System.OutOfMemoryException e)
            {
                // Each exception in the inner-exception chain is appended to
                // OutOfMemoryException.txt in the current directory. The method then returns false
                // without adding anything to the message list.
                Exception oLog = e;
                do
                {
                    File.AppendAllText("OutOfMemoryException.txt", System.DateTime.Now.ToLongDateString() + " : " + oLog.Message + "/" + oLog.StackTrace);
                    oLog = oLog.InnerException;
                }
                while (oLog != null);
                return false;
            }
            catch (IOException e)
            {
                // Only I/O errors are wrapped here; other exceptions from parsing propagate
                // unchanged.
                throw new Exception("Fichier inaccessible, vérifier qu\'il existe et qu\'il n\'est pas ouvert par une autre application !", e);
            }
            finally
            {
                if (oReader != null)
                    oReader.Close();

                if (oReader != null)
                    oReader.Dispose();
                oReader = null;
            }

            return bResult;

        }

        /// <summary>
        /// Send the locations very locations records seperately (makes processing time shorter)
        /// </summary>
        public bool sendLocations()
        {
            bool bResult = true;

            int iBatchSize = 50;

            // Clearing here discards the warnings from the load, so the list afterwards holds only
            // the sending results.
            _oMessageList.Clear();
            List<BO.Location> oToSendLocationList = new List<BO.Location>();
            // Records go out in the dictionary's enumeration order.
            foreach (BO.Location oLoc in _oLocationList.Values)
                oToSendLocationList.Add(oLoc);

            TrackOnLine oTrack = new TrackOnLine();
            // The batch count is rounded up: 120 records make 3 batches of 50, 50 and 20, and 100
            // records make 2, so postLocations is never called with an empty list.
            for (int i = 0; i < (oToSendLocationList.Count + iBatchSize - 1) / iBatchSize; i++)
            {
                List<BO.Location> oFromNToM = new List<BO.Location>();
                // The second condition stops the last batch at the end of the list, for example
                // after 20 records when there are 120.
                for (int j = 0; j < iBatchSize && (j + (i * iBatchSize) < oToSendLocationList.Count); j++)
                    oFromNToM.Add(oToSendLocationList[j+i*iBatchSize]);

                // Each batch has its own try, so one failed call does not stop the batches after
                // it.
                try
                {
                    // The header stored by the last load is sent with each batch.
                    BO.ResultBatch oBatch = oTrack.postLocations(oFromNToM, _oHeader);

                    // An unfinished batch gives one error with its GUID, and its item results are
                    // not read.
                    if (oBatch.NotFinished)
                        _oMessageList.Add(new Commons.Message.Error("Le Webservice TrackOnLine n\'a pas terminé le traitement no "
                            + oBatch.BatchGUID + ", contactez CynoNor", -1, ""));
                    else if (oBatch.HasErrors || oBatch.HasWarnings)
                    {
                        foreach (BO.ResultItem oResItem in oBatch.ResultItems)
                        {
                            //handle all results, errors and warnings
                            if (!oResItem.Failed && oResItem.Error == 0 && oResItem.Warning == 0)
                                continue;

                            string sPopUpText = " Dépôt n° " + oResItem.Number;

                            // Error & label of error if it exists
                            if (oResItem.Error > 0)
                                sPopUpText +=" : Erreur n° " + oResItem.Error.ToString() + " (" + oTrack.ErrorLabel[oResItem.Error.ToString()] + ") ";

                            if (oResItem.Warning > 0)
                                sPopUpText += " : Avertissement n° " + oResItem.Warning.ToString();

                            if (!string.IsNullOrEmpty(oResItem.ResultMessage))
                                sPopUpText += " " + oResItem.ResultMessage;

                            // A record with only a warning is also reported as an error and also
                            // makes the method return false.
                            _oMessageList.Add(new Commons.Message.Error(sPopUpText, -1, ""));

                            bResult = false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is logged and recorded, and the loop goes on with the next
                    // batch.
                    MyGeneralLogger.Exception(e);
                    _oMessageList.Add(new Commons.Message.Error(e.Message, -1, "il y a eu une exception"));
                    bResult = false;
                }
            }

            return bResult;
        }

    }
}
