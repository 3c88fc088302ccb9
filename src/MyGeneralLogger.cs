/*
 * Sends the program's messages to one log4net logger, with one static method per level. The static
 * constructor reads the log4net configuration before it fetches the logger, so the first call to
 * any method sets up logging.
 */
using System;
using log4net;
using log4net.Config;

namespace PelbeTix
{
    /// <summary>
    /// Journal général du programme, au-dessus de log4net, configuré par la section log4net de
    /// App.config.
    /// </summary>
    public static class MyGeneralLogger
    {
        #region Variables
        private static readonly ILog _oLog;
        #endregion

        #region Constructeurs
        static MyGeneralLogger()
        {
            XmlConfigurator.Configure();
            _oLog = LogManager.GetLogger(typeof(MyGeneralLogger));
        }
        #endregion

        #region Méthodes
        public static void Debug(string sMessage) { _oLog.Debug(sMessage); }
        public static void Info(string sMessage) { _oLog.Info(sMessage); }
        public static void Warn(string sMessage) { _oLog.Warn(sMessage); }
        public static void Error(string sMessage) { _oLog.Error(sMessage); }
        public static void Fatal(string sMessage) { _oLog.Fatal(sMessage); }
        /// <summary>
        /// Logs at Error level with the exception attached as well as its message, so log4net can
        /// write the exception's details along with the text.
        /// </summary>
        public static void Exception(Exception oException) { _oLog.Error(oException.Message, oException); }
        #endregion
    }
}
