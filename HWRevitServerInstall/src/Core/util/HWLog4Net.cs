/*
 * Configures log4net from a log4net.config file in the folder that holds the entry assembly, then
 * points every file appender at a fixed file in that same folder. The hasInit flag makes a
 * successful setup happen only once.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using System;
using System.IO;
using System.Reflection;

namespace HWRevitServerInstall.Core.util
{
    class HWLog4Net
    {
        private static bool hasInit = false;
        public static void Init()
        {
            if (hasInit)
            {
                return;
            }
            // Location is the path of the assembly file, so Parent is the folder that holds the
            // executable.
            DirectoryInfo entryDir = new DirectoryInfo(Assembly.GetEntryAssembly().Location);
            String entryDirParent = entryDir.Parent.FullName;
            string log4netFile = Path.Combine(entryDirParent, "log4net.config");
            if (!File.Exists(log4netFile))
            {
                // With no config file, hasInit stays false, so each later call checks the disk
                // again and logging stays unconfigured.
                return;
            }
            XmlConfigurator.Configure(new FileInfo(log4netFile));
            ILoggerRepository repo = LogManager.GetRepository();
            foreach (IAppender ap in repo.GetAppenders())
            {
                if (ap is FileAppender)
                {
                    var fileAppender = (FileAppender)ap;
                    // Overrides whatever file the config names; ActivateOptions must be called for
                    // the new path to take effect.
                    fileAppender.File = Path.Combine(entryDirParent, "HWModelServerInstall");
                    fileAppender.ActivateOptions();
                }
            }
            hasInit = true;
        }
    }
}
