namespace HWRevitServerInstall.Core.constant
{
    /// <summary>
    /// 模型服务的组件
    /// </summary>
    public enum HWModelServerComponent
    {

        /// <summary>
        /// Windows功能
        /// </summary>
        WindowsFeatures,
        /// <summary>
        /// Revit服务
        /// </summary>
        RevitServer
    }
}
