/*
 * Checks that the machine has a drive named C:\ and, when none is found, shows a modal notice and
 * reports failure so the caller stops the update.
 */
using JALLATIX.Collaborate.Installation.UI;
using System;
using System.IO;
using System.Windows;

namespace JALLATIX.Collaborate.Installation
{
    public class CheckProjectData
    {
        public static bool Run()
        {
            foreach (DriveInfo driver in DriveInfo.GetDrives())
            {
                //判断盘是否有C盘
                if (driver.Name.Equals("C:\\"))
                {
                    return true;
                }                
            }
            
            // Reached only when no drive matched; the dialog blocks until the user closes it.
            InstallCheckDriverWindow installCheckDriverWindow = new InstallCheckDriverWindow();
            installCheckDriverWindow.ShowDialog();
            return false;
        }
    }
}
