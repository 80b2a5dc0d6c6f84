/*
 * Generic progress forwarder that skips the call when either the reporter or the value is null.
 */
using System;

namespace HWRevitServerInstall.Core.util
{
    class HWProgressUtil
    {
        public static void Report<T>(IProgress<T> progress, T t)
        {
            if (null != progress && null != t)
            {
                progress.Report(t);
            }
        }
    }
}
