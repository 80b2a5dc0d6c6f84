namespace HWInstallProcess.api.bean
{
    /// <summary>
    /// One package that the server publishes: an entry of a folder's version.xml.
    /// </summary>
    public class SoftPublishVersionInfo
    {
        public string version { get; set; }
        public string fileName { get; set; }
        public long fileSize { get; set; }
    }
}
