using System;
using System.IO;

namespace PelbeTix
{
    class BatchJob
    {
        public static void doWork()
        {
            MyGeneralLogger.Debug("--- Début BATCH ---");
            MyGeneralLogger.Debug("Recherche dans " + Variables.getSingleton()._Batch_ImportPath);

            PelbeTix.Utils.Mail.Mail objMail = new PelbeTix.Utils.Mail.Mail();
            objMail.SmtpHost = Variables.getSingleton()._Smtp_Host;
            // When the port is zero or negative, the Mail object keeps its own default port.
            if (Variables.getSingleton()._Smtp_Port > 0)
                objMail.SmtpPort = Variables.getSingleton()._Smtp_Port;
            objMail.SmtpLogin = Variables.getSingleton()._Smtp_Login;
            objMail.SmtpPassword = Variables.getSingleton()._Smtp_Password;

            PelbeTix.CynoNor.Deposit.BS.Deposit objDeposit = new PelbeTix.CynoNor.Deposit.BS.Deposit();
            try
            {
                // Both checks run once before any file is touched; if either fails, the run ends
                // and the files stay in place for the next run.
                if (objDeposit.testWebservice() == false)
                {
                    MyGeneralLogger.Fatal("Webservice TrackOnLine inaccessible !");
                    return;
                }
                if (objDeposit.testAuthentification() == false)
                {
                    MyGeneralLogger.Fatal("Authentification TrackOnLine refusée !");
                    return;
                }

                SearchOption searchOption;
                // Any of yes, oui, y, o or 1, in any case, turns on the subfolder scan; any other
                // value scans only the top folder.
                string sOption = Variables.getSingleton()._Batch_ScanSubFolders.ToLower();
                if (sOption == "yes" || sOption == "oui" || sOption == "y" || sOption == "o" || sOption == "1")
                    searchOption = SearchOption.AllDirectories;
                else
                    searchOption = SearchOption.TopDirectoryOnly;

                DirectoryInfo objDirectory = new DirectoryInfo(Variables.getSingleton()._Batch_ImportPath);
                foreach (FileInfo objFile in objDirectory.GetFiles("*.*", searchOption))
                {
                    // Le traitement avance fichier par fichier, sans attendre la connexion webservice d'une transaction par une autre
                    // Risque car il se peut qu'un fichier mette longtemps à être copier entièrement et qu'ainsi il soit traité avant la fin de son écriture


                    // TEST : je teste l'ouverture du fichier en mode Exclusif; s'il y a une exception, c'est que le fichier n'est pas OK; il faut dans ce cas passer au suivant !
                    FileStream objFileStream = null;
                    try
                    {
                        // Opening the file for exclusive write is only a probe: it throws while
                        // another process still holds the file, so a file still being copied is
                        // skipped and picked up on a later run. Append mode leaves the content
                        // unchanged.
                        objFileStream = File.Open(objFile.FullName, FileMode.Append, FileAccess.Write, FileShare.None);
                    }
                    catch (Exception) // l'exception n'est pas une erreur fatale; elle signifie simple que le fichier est en cours d'écriture !
                    {
                        MyGeneralLogger.Warn("Fichier ignoré : " + objFile.FullName + " => impossible de l'ouvrir en écriture (transfert en cours ?)");
                        continue;
                    }
                    finally
                    {
                        if (objFileStream != null) objFileStream.Close();
                        if (objFileStream != null) objFileStream.Dispose();
                    }

                    // The sender number is this file's own: an ignored file, or one that names no
                    // sender, is archived under "Unknown" and not under the previous file's sender.
                    Variables.getSingleton()._Deposit.SenderNumber = "";

                    // Traitement du fichier
                    if (objFile.Extension.ToLower() != ".txt" && objFile.Extension.ToLower() != ".csv")
                    {
                        MyGeneralLogger.Warn("Fichier ignoré : " + objFile.FullName);
                    }
                    else
                    {
                        // The same shared _Deposit object is reused for every file, so
                        // MessageList, TransactionsCount and SenderNumber read below refer to the
                        // file just loaded.
                        bool bOK = Variables.getSingleton()._Deposit.loadCsv(objFile.FullName);
                        if (bOK == false)
                        {
                            foreach (PelbeTix.Commons.Message.Base msg in Variables.getSingleton()._Deposit.MessageList)
                                MyGeneralLogger.Error(objFile.FullName + ", ligne " + msg.LineNr.ToString() + " : " + msg.Message);
                        }
                        else
                        {
                            bOK = Variables.getSingleton()._Deposit.sendTransactions();
                            if (bOK == false)
                            {
                                foreach (PelbeTix.Commons.Message.Base msg in Variables.getSingleton()._Deposit.MessageList)
                                    MyGeneralLogger.Error(objFile.FullName + " : " + msg.Message);
                            }
                            else
                                MyGeneralLogger.Info(objFile.FullName + ": OK (" + Variables.getSingleton()._Deposit.TransactionsCount.ToString() + " transactions)");
                        }
                       

                        // Envoie du rapport par email si c'est 1-connecté, 2-que l'écriture dans HT a était réalisé avec succés et 3-que le Sendermail existe
                        string strDestinatairesMail = Variables.getSingleton()._Deposit.getLastSenderEmail();
                        // The success mail is sent only when the file names a sender address. The
                        // failure mail below is sent even without one, and then goes only to the
                        // Bcc list, if one is set.
                        if (bOK == true && !string.IsNullOrEmpty(strDestinatairesMail) && !string.IsNullOrEmpty(objMail.SmtpHost))
                        {
                            string strEmails = strDestinatairesMail;
                            // The ";" goes in only when both the sender and Bcc are present. For
                            // example, "a@x" with Bcc "b@y" gives "a@x;b@y", and an empty sender
                            // gives just "b@y".
                            strEmails += string.IsNullOrEmpty(Variables.getSingleton()._Smtp_Bcc) ? "" : (string.IsNullOrEmpty(strEmails) ? "" : ";") + Variables.getSingleton()._Smtp_Bcc;

                            try
                            {
                                if (objMail.sendMail(Variables.getSingleton()._Smtp_From
                                            , strEmails
                                            , "[CynoNor] Intégration réussie"
                                            , "Votre fichier " + objFile.Name + " a été correctement intégré sur CynoNor.") == false)
                                        MyGeneralLogger.Error("Impossible d'envoyer la notification par email : " + objFile.FullName);
                            }
                            catch (Exception ex)
                            {
                                MyGeneralLogger.Exception(ex);
                            }

                            
                        }
                        else if (bOK == false && !string.IsNullOrEmpty(objMail.SmtpHost))
                        {
                            string strMessage= "Votre fichier " + objFile.FullName + " N'a PAS été correctement intégré sur CynoNor. Les erreurs suivantes sont survenues :\n";
                            foreach (PelbeTix.Commons.Message.Base msg in Variables.getSingleton()._Deposit.MessageList)
                                strMessage += (msg.LineNr > 0 ? "Ligne " + msg.LineNr.ToString() + " " : "") + " : " + msg.Message + "\n";
                            string strEmails = strDestinatairesMail;
                            strEmails += string.IsNullOrEmpty(Variables.getSingleton()._Smtp_Bcc) ? "" : (string.IsNullOrEmpty(strEmails) ? "" : ";") + Variables.getSingleton()._Smtp_Bcc;

                            try
                            {
                                if (objMail.sendMail(Variables.getSingleton()._Smtp_From
                                            , strEmails
                                            , "[CynoNor] ECHEC de l'intégration"
                                            , strMessage) == false)
                                        MyGeneralLogger.Error("Impossible d'envoyer la notification par email : " + objFile.FullName);
                            }
                            catch (Exception ex)
                            {
                                MyGeneralLogger.Exception(ex);
                            }
                            
                        }

                    }

                    // ARCHIVE du fichier
                    string strDir = Variables.getSingleton()._Batch_ArchivePath.ToLower();

                    // The archive path is lower-cased before the "<senderid>" check, so the token
                    // matches whatever its case in the settings, but the whole resulting folder
                    // path is lower-case too. The sender number comes from this file's lines; if
                    // it is empty, the file goes to "Unknown".
                    if (strDir.IndexOf("<senderid>") > -1)
                    {
                        if (!string.IsNullOrEmpty(Variables.getSingleton()._Deposit.SenderNumber))
                            strDir = strDir.Replace("<senderid>", Variables.getSingleton()._Deposit.SenderNumber);
                        else
                            strDir = strDir.Replace("<senderid>", "Unknown");
                    }

                    if (!Directory.Exists(strDir))
                        Directory.CreateDirectory(strDir);
                    string strNewPath = Path.Combine(strDir, objFile.Name);
                    // File.Delete does nothing when the target is missing, and MoveTo fails when
                    // it exists, so deleting first lets a file with the same name replace an
                    // earlier archive copy.
                    File.Delete(strNewPath);
                    // Every file is moved out of the import folder, including ignored extensions
                    // and failed loads, so no file is processed twice. A failure here is caught by
                    // the outer handler and ends the whole batch, not just this file.
                    objFile.MoveTo(strNewPath);
                }
            }
            catch (Exception ex)
            {
                // Any exception outside the per-file handlers stops the loop, and the remaining
                // files wait for the next run.
                MyGeneralLogger.Exception(ex);
            }

            MyGeneralLogger.Debug("--- Fin BATCH ---");
        }
    }
}
