/*
 * Picks a job from the command-line arguments and turns its outcome into the exit code. Each file
 * job first checks the TrackOnLine service. It then loads the file and sends the contents only if
 * loading succeeded. Finally it logs every collected message together with an OK or ECHEC summary
 * line. Any exception thrown along the way is logged, and the exit code is then 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using My.Excel9.Interop;
using PelbeTix;
using PelbeTix.CynoNor.Deposit.BS;

namespace HttpTraceLinkApplication
{
    /// <summary>
    /// Démarrage : sans argument le batch sur le dossier d'import ; "locations FICHIER" envoie les
    /// locations d'un fichier CSV ou Excel ; "deposit FICHIER NUMEROEXPEDITEUR" envoie les
    /// transactions d'une feuille Excel en version 11.03. Code retour 0 si le travail a réussi, 1
    /// sinon.
    /// </summary>
    class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // With no argument the exit code is 0 whenever doWork returns without throwing.
                if (args.Length == 0)
                {
                    BatchJob.doWork();
                    return 0;
                }
                // Arguments are matched by exact count and case-sensitive keyword. "Locations
                // f.csv", or a third argument after a locations file, falls through to the usage
                // message.
                if (args.Length == 2 && args[0] == "locations")
                    return sendLocations(args[1]) ? 0 : 1;
                if (args.Length == 3 && args[0] == "deposit")
                    return sendDeposit(args[1], args[2]) ? 0 : 1;

                MyGeneralLogger.Fatal("Usage : HttpTraceLinkApplication.exe [locations FICHIER | deposit FICHIER NUMEROEXPEDITEUR]");
            }
            catch (Exception ex)
            {
                MyGeneralLogger.Exception(ex);
            }
            // Reached after the usage message or a caught exception, so both give 1.
            return 1;
        }

        private static bool sendLocations(string sFilePath)
        {
            Location oLocation = new Location();
            // If either check fails this returns before the file is opened. testTrackOnLine logs
            // the failure, and report is never called.
            if (!testTrackOnLine(oLocation.testWebservice, oLocation.testAuthentification))
                return false;

            // Only .csv and .txt, in any letter case, go to the CSV reader. Any other extension,
            // or none (GetExtension then gives ""), is opened as a workbook.
            string sExtension = Path.GetExtension(sFilePath).ToLower();
            bool bOK;
            if (sExtension == ".csv" || sExtension == ".txt")
                bOK = oLocation.loadCsv(sFilePath);
            else
                bOK = oLocation.loadXls(new ApplicationClass(), sFilePath);
            // Nothing is sent when loading fails, but report still runs, so the load messages are
            // logged.
            if (bOK)
                bOK = oLocation.sendLocations();

            return report(sFilePath, bOK, oLocation.MessageList, oLocation.TransactionsCount + " locations");
        }

        private static bool sendDeposit(string sFilePath, string sSenderNumber)
        {
            // Unlike the fresh Location above, this Deposit is held by the Variables singleton.
            // Its MessageList therefore stays reachable through Variables after the job ends.
            Deposit oDeposit = Variables.getSingleton()._Deposit;
            if (!testTrackOnLine(oDeposit.testWebservice, oDeposit.testAuthentification))
                return false;

            oDeposit.SenderNumber = sSenderNumber;
            bool bOK = oDeposit.loadXls(new ApplicationClass(), sFilePath);
            if (bOK)
                bOK = oDeposit.sendTransactions();

            return report(sFilePath, bOK, oDeposit.MessageList, oDeposit.TransactionsCount + " transactions");
        }

        /// <summary>
        /// Les deux contrôles du batch, avant tout envoi.
        /// </summary>
        private static bool testTrackOnLine(Func<bool> fnWebservice, Func<bool> fnAuthentification)
        {
            // The authentication check runs only if the webservice check passes, so at most one
            // Fatal line is logged.
            if (!fnWebservice())
            {
                MyGeneralLogger.Fatal("Webservice TrackOnLine inaccessible !");
                return false;
            }
            if (!fnAuthentification())
            {
                MyGeneralLogger.Fatal("Authentification TrackOnLine refusée !");
                return false;
            }
            return true;
        }

        private static bool report(string sFilePath, bool bOK, List<PelbeTix.Commons.Message.Base> oMessageList, string sCount)
        {
            // Each message becomes an Error line with the file and its line number, for example
            // "in.csv, ligne 4 : ...". These lines are logged even when bOK is true, and always
            // before the summary line.
            foreach (PelbeTix.Commons.Message.Base msg in oMessageList)
                MyGeneralLogger.Error(sFilePath + ", ligne " + msg.LineNr.ToString() + " : " + msg.Message);
            if (bOK)
                MyGeneralLogger.Info(sFilePath + ": OK (" + sCount + ")");
            else
                MyGeneralLogger.Error(sFilePath + ": ECHEC (" + sCount + ")");
            return bOK;
        }
    }
}
