/*
 * Sends the installer's info and error messages to one log4net logger, which is configured once
 * when the shared Instance is first built.
 */
using System;
using System.IO;
using log4net;
using log4net.Config;

namespace JALLATIX.Collaborate.Installation
{
    /// <summary>
    /// The installer's log, through log4net, configured from log4net.config beside the exe.
    /// </summary>
    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        private readonly ILog _log;

        private Logger()
        {
            // The config is found from the exe's folder, not the current directory, so it loads
            // wherever the installer is started from.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config")));
            _log = LogManager.GetLogger(typeof(Logger));
        }

        public void Log(string message)
        {
            _log.Info(message);
        }

        public void Error(Exception ex)
        {
            // Passing the exception as well as its message keeps the stack trace in the log.
            _log.Error(ex.Message, ex);
        }
    }
}
