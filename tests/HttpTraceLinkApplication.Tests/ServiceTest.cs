using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using PelbeTix;
using TrackOnLineStub;
using Xunit;

// Variables is one singleton for the whole process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpTraceLinkApplication.Tests
{
    /// <summary>
    /// Each test gets the settings read anew from App.config, the service stand-in started on a
    /// free port with Webservice_Url pointing at it, and a working folder as current folder; its
    /// culture is given back at the end.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        protected readonly TrackOnLineServer _oServer;
        protected readonly Variables _oVariables;
        protected readonly string _sDir;
        private readonly string _sCurrentDirectory = Environment.CurrentDirectory;
        private readonly System.Globalization.CultureInfo _oCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

        protected ServiceTest()
        {
            typeof(Variables).GetField("_oSingleton", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            _oVariables = Variables.getSingleton();
            int iPort = freePort();
            _oServer = new TrackOnLineServer(iPort, "YOUR_API_KEY");
            _oServer.Start();
            _oVariables._Webservice_Url = "http://127.0.0.1:" + iPort + "/api/v1";
            _sDir = Path.Combine(Path.GetTempPath(), "httptracelink-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_sDir);
            Environment.CurrentDirectory = _sDir;
        }

        public void Dispose()
        {
            _oServer.Stop();
            Environment.CurrentDirectory = _sCurrentDirectory;
            System.Threading.Thread.CurrentThread.CurrentCulture = _oCulture;
            Directory.Delete(_sDir, true);
        }

        protected static int freePort()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        protected static string data(string sName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", sName);
        }

        protected string writeFile(string sName, params string[] aLines)
        {
            string sPath = Path.Combine(_sDir, sName);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllLines(sPath, aLines);
            return sPath;
        }

        /// <summary>
        /// A location already known to the service.
        /// </summary>
        protected void addLocation(string sNumber, string sName, string sEmail)
        {
            JObject oLocation = new JObject();
            oLocation["number"] = sNumber;
            oLocation["name"] = sName;
            oLocation["type"] = 1;
            oLocation["emailAddress"] = sEmail;
            _oServer.Locations[sNumber] = oLocation;
        }

        protected void addDepots()
        {
            addLocation("1001", "Dépôt Lille", "lille@example.com");
            addLocation("2001", "Magasin Arras", "arras@example.com");
        }
    }
}
