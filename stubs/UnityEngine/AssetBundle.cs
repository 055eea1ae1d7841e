// Stand-in for the Unity engine, which is not on these machines and is not rebuilt: only the
// members ZalvaNo calls, each doing the plain thing. A bundle here is the bytes "Unity" followed by
// UTF-8 lines, one asset name a line; each asset is an empty GameObject of that name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private static readonly byte[] header = Encoding.ASCII.GetBytes("Unity");

        private readonly string[] assetNames;

        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        private AssetBundle(string[] assetNames)
        {
            this.assetNames = assetNames;
        }

        /// <summary>
        /// Null when the bytes are not a bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length < header.Length || !binary.AsSpan(0, header.Length).SequenceEqual(header))
            {
                Debug.LogError("AssetBundle: not a bundle");
                return null;
            }
            string lines = Encoding.UTF8.GetString(binary, header.Length, binary.Length - header.Length);
            return new AssetBundle(lines.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            return new AssetBundleCreateRequest(LoadFromMemory(binary));
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            return new AssetBundleCreateRequest(File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null);
        }

        public string[] GetAllAssetNames()
        {
            return (string[])assetNames.Clone();
        }

        public AssetBundleRequest LoadAssetAsync(string name)
        {
            return new AssetBundleRequest(Array.IndexOf(assetNames, name) < 0 ? null : LoadAsset(name), null);
        }

        public AssetBundleRequest LoadAllAssetsAsync()
        {
            return new AssetBundleRequest(null, Array.ConvertAll(assetNames, LoadAsset));
        }

        private Object LoadAsset(string name)
        {
            Object asset;
            if (!loaded.TryGetValue(name, out asset))
            {
                asset = new GameObject(name);
                loaded.Add(name, asset);
            }
            return asset;
        }

        /// <summary>
        /// The bundle can no longer be used; its loaded assets go with it only when asked.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in loaded.Values)
                {
                    Destroy(asset);
                }
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// The stand-in does its work at once, so every operation is done when it is made.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone
        {
            get { return true; }
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle assetBundle)
        {
            this.assetBundle = assetBundle;
        }

        public AssetBundle assetBundle { get; private set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object asset, Object[] allAssets)
        {
            this.asset = asset;
            this.allAssets = allAssets;
        }

        public Object asset { get; private set; }

        public Object[] allAssets { get; private set; }
    }
}
