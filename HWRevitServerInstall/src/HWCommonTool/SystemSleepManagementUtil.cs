using System.Runtime.InteropServices;

namespace HWCommonTool.CommonUtil
{
    /// <summary>
    /// Keeps Windows from sleeping while this program runs (and the display on, when asked).
    /// </summary>
    public class SystemSleepManagementUtil
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        public static void PreventSleep(bool includeDisplay)
        {
            uint flags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED;
            if (includeDisplay)
            {
                flags |= ES_DISPLAY_REQUIRED;
            }
            SetThreadExecutionState(flags);
        }
    }
}
