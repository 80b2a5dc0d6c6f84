/*
 * Forwards an install progress message to the given reporter, doing nothing when the reporter is
 * null; unlike HWProgressUtil, it passes null messages through.
 */
using HWRevitServerInstall.Core.constant;
using System;
using System.Windows;

namespace HWRevitServerInstall.Core.util
{
    class HWInstallProgressUtil
    {
        public static void ReportProgress(IProgress<String> installProgress, string progressInfo)
        {
            if(null != installProgress)
            {
                installProgress.Report(progressInfo);
            }
        }
        
    }
}
