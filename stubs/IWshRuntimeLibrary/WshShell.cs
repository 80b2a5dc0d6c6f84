// Stand-in for IWshRuntimeLibrary, Windows Script Host's object model, which only Windows has.
// A shortcut's Save writes its fields to its path as text, one "Name=value" a line.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string FullName { get; }
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string IconLocation { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    class WshShortcut : IWshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; private set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string IconLocation { get; set; }
        public string WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }

        public void Save()
        {
            File.WriteAllLines(FullName, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "IconLocation=" + IconLocation,
                "WorkingDirectory=" + WorkingDirectory,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
