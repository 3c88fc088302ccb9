using System.Net;

namespace PelbeTix.Utils
{
    /// <summary>
    /// Fait passer les requêtes par le proxy du système, avec les identifiants de l'utilisateur.
    /// </summary>
    public class WebProxyConfigurator
    {
        public void configureService(WebRequest oRequest)
        {
            oRequest.Proxy = WebRequest.GetSystemWebProxy();
            oRequest.Proxy.Credentials = CredentialCache.DefaultCredentials;
        }
    }
}
