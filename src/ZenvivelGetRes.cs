/*
 * Two static wrappers that both forward a resource key to ZenvivelBase.GetInfo, so all three
 * return the same string for a key.
 */
namespace BrivoVio
{
    /// <summary>
    /// 资源信息: 与 ZenvivelBase.GetInfo 同一查找
    /// </summary>
    public static class ZenvivelGetRes
    {
        public static string GetInfo(string key)
        {
            return ZenvivelBase.GetInfo(key);
        }
    }

    public static class FrmWMS_GetRes
    {
        public static string GetInfo(string key)
        {
            return ZenvivelBase.GetInfo(key);
        }
    }
}
