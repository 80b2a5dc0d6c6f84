/*
 * Keeps the callbacks the host supplies for the config path, the application path and three kinds
 * of log messages in a Singleton<HWRevitServerApp> instance, and exposes them as plain properties
 * and methods. Set must be called first, because each property and method invokes its stored
 * delegate directly; before Set, or when given a null argument, such a call throws
 * NullReferenceException.
 */
using HWCommonTool;
using System;

namespace HWRevitServerInstall
{
    public class HWRevitServerApp : Singleton<HWRevitServerApp>
    {
        /// <summary>
        /// 请求或者设置当前使用的config路径
        /// </summary>
        private HWRevitServerApp.CallbackConfigPath _configPath { set; get; }


        /// <summary>
        /// 请求或者设置当前应用程序的路径
        /// </summary>
        private HWRevitServerApp.CallbackAppPath _appPath { set; get; }

        /// <summary>
        /// 关于log4net记录消息回调设置
        /// </summary>
        private HWRevitServerApp.CallbackLogerError _logerError { set; get; }
        private HWRevitServerApp.CallbackLogerException _logerException { set; get; }
        private HWRevitServerApp.CallbackLogerLog _logerLog { set; get; }

        /// <summary>
        /// Replaces all five callbacks together, so a later call overwrites every earlier one.
        /// </summary>
        public void Set(HWRevitServerApp.CallbackConfigPath configPath, HWRevitServerApp.CallbackAppPath appPath,
            HWRevitServerApp.CallbackLogerError logerError,
            HWRevitServerApp.CallbackLogerException logerException,
            HWRevitServerApp.CallbackLogerLog logerLog)
        {
            _configPath = configPath;
            _appPath = appPath;

            _logerError = logerError;
            _logerException = logerException;
            _logerLog = logerLog;
        }

        /// <summary>
        /// 当前使用的config路径
        /// </summary>
        public string ConfigPath { get { return _configPath(); } }

        /// <summary>
        /// 当前应用程序的路径
        /// </summary>
        public string AppPath { get { return _appPath(); } }

        /// <summary>
        /// 记录log4net error消息
        /// </summary>
        /// <param name="msg"></param>
        public void LogerError(string message)
        {
            // The two LogerError overloads route by argument type: a string goes to the error
            // callback and an Exception goes to the exception callback.
            _logerError(message);
        }
        /// <summary>
        /// 记录log4net error exception消息
        /// </summary>
        /// <param name="msg"></param>
        public void LogerError(Exception e)
        {
            _logerException(e);
        }
        /// <summary>
        /// 记录log4net log消息
        /// </summary>
        /// <param name="msg"></param>
        public void LogerLog(string message)
        {
            _logerLog(message);
        }

        /// <summary>
        /// These are the signatures the host must match when calling Set. Both path callbacks are
        /// invoked on every property read, so a changed path is seen at once.
        /// </summary>
        public delegate string CallbackConfigPath();
        public delegate string CallbackAppPath();
        public delegate void CallbackLogerError(string msg);
        public delegate void CallbackLogerException(Exception e);
        public delegate void CallbackLogerLog(string msg);
    }
}
