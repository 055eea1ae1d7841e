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
}
