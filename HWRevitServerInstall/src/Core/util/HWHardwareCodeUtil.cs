/*
 * Builds a machine code from hardware ids that WMI reports. Each query's values are trimmed and
 * concatenated, then hashed with MD5 into a 32-character uppercase hex string.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace HWRevitServerInstall.Core.util
{
    class HWHardwareCodeUtil
    {
        /// <summary>
        /// A stable code of this machine: the MD5 of its processor id, board serial and BIOS
        /// serial as WMI reports them.
        /// </summary>
        public static string getHardwareCode()
        {
            // The order is processor, board, then BIOS; changing it changes the code. A class with
            // no instances adds "".
            string ids = ReadWmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId")
                + ReadWmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")
                + ReadWmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            using (MD5 md5 = MD5.Create())
            {
                // BitConverter gives "AB-CD-…" for the 16 hash bytes; removing the hyphens leaves
                // 32 hex characters.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(ids))).Replace("-", "");
            }
        }

        private static string ReadWmi(string query, string property)
        {
            StringBuilder sb = new StringBuilder();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject item in searcher.Get())
                {
                    // Values from several instances (for example, two processors) are appended in
                    // turn; a null property becomes "" through Convert.ToString.
                    sb.Append(Convert.ToString(item[property]).Trim());
                }
            }
            return sb.ToString();
        }
    }
}
