using UnityEngine;

namespace ZalvaNo
{
    /// <summary>
    /// 加载回调类
    /// </summary>
    /// <param name="retValue">返回结果</param>
    /// <param name="param">传入参数</param>
    public delegate void LoadCallback(object retValue, object param);
    /// <summary>
    /// Kind of result a load produces, which decides the type of the retValue handed to
    /// LoadCallback.
    /// </summary>
    public enum WWWEnum
    {
        BYTES,
        TEXT,
        ASSETBUNDLE,
        MAIN_ASSET,
        TEXTURE,
    }

    /// <summary>
    /// Joins AFUIManager to the Loader: the LoadResourceDelegate that opens a panel's main asset.
    /// </summary>
    public class ResourceManager
    {
        public static object LoadResource(string url, LoadCallback loadCompleted, object param, bool IsSaveFile = false, string manageTag = null, bool needDecode = true)
        {
            LoadInfo info = new LoadInfo(url, WWWEnum.MAIN_ASSET, 0);
            info.Callback = loadCompleted;
            info.Param = param;
            info.IsSaveFile = IsSaveFile;
            info.ManageTag = manageTag;
            info.NeedDecode = needDecode;
            return Loader.Instance.Load(info);
        }
    }
}
