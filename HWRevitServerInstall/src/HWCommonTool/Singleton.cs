namespace HWCommonTool
{
    /// <summary>
    /// Instance is the one object of T, made the first time it is read.
    /// </summary>
    public class Singleton<T> where T : new()
    {
        private static readonly T _instance = new T();

        public static T Instance
        {
            get { return _instance; }
        }
    }
}
