using System.Net;
using System.Net.Mail;
using System.Text;

namespace PelbeTix.Utils.Mail
{
    /// <summary>
    /// Envoi des rapports par SMTP. Les erreurs SMTP sont levées à l'appelant.
    /// </summary>
    public class Mail
    {
        #region Getters/Setters
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpLogin { get; set; }
        public string SmtpPassword { get; set; }
        #endregion

        #region Constructeurs
        public Mail()
        {
            SmtpPort = 25;
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Envoie le mail aux adresses de sTo, séparées par ';' (les parties vides sont ignorées).
        /// </summary>
        /// <returns>Faux si la liste ne contient aucune adresse, vrai une fois le mail envoyé</returns>
        public bool sendMail(string sFrom, string sTo, string sSubject, string sBody)
        {
            using (MailMessage oMessage = new MailMessage())
            {
                foreach (string sAddress in (sTo ?? "").Split(';'))
                    if (sAddress.Trim().Length > 0)
                        oMessage.To.Add(sAddress.Trim());
                if (oMessage.To.Count == 0)
                    return false;

                oMessage.From = new MailAddress(sFrom);
                oMessage.Subject = sSubject;
                oMessage.SubjectEncoding = Encoding.UTF8;
                oMessage.Body = sBody;
                oMessage.BodyEncoding = Encoding.UTF8;

                using (SmtpClient oClient = new SmtpClient(SmtpHost, SmtpPort))
                {
                    if (!string.IsNullOrEmpty(SmtpLogin))
                        oClient.Credentials = new NetworkCredential(SmtpLogin, SmtpPassword);
                    oClient.Send(oMessage);
                }
            }
            return true;
        }
        #endregion
    }
}
