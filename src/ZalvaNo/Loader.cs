/*
 * Loads text, bytes, textures and asset bundles from web or local addresses and hands each result
 * to a callback. Load picks a queue by Category, swaps a remote address for its saved copy when
 * one exists on disk, and joins duplicate requests for the same address so that one download feeds
 * all their callbacks. Each queue is drained by its own endless coroutine, started on first use,
 * which fetches one request at a time, can write the raw bytes to disk, undoes the byte shift of
 * DecryptDataNoAlloc and builds the result. Results with a ManageTag are kept in mManageDict,
 * keyed by address, and returned by later Loads until cleared. Init must be called before Load.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System;

namespace ZalvaNo
{
    public class Loader : MonoBehaviour
    {
        //-----------------------------
        //ManageInfo

        private class ManageInfo
        {
            public string manageTag;
            public object data;
            public WWWEnum type;
            /// <summary>
            /// When true, the entry survives ClearManagedByTag and ClearAllManaged unless their
            /// isCleanDontDestroy argument is true.
            /// </summary>
            public bool dontDestroy;
        }

        //-----------------------------
        //Instance

        private Dictionary<string, ManageInfo> mManageDict = new Dictionary<string, ManageInfo>();
        /// <summary>
        /// One queue per category. Negative keys are mirror queues -(c + 1), which Load fills with
        /// remote addresses that have no saved copy; for example, category 2 pairs with -3.
        /// </summary>
        private Dictionary<int, LoadInfoQueue> mLoadQueues = new Dictionary<int, LoadInfoQueue>();

		private static Loader the_instance = null;
		public static Loader Instance
		{
			get
			{
				// The loader is created lazily as a component on the engine's game object, and
				// Engine.Instance.Init runs first if it has not run yet.
				if (the_instance == null)
				{
					if (!Engine.Instance.IsInitialed)
						Engine.Instance.Init();

					the_instance = Engine.Instance.GetGameObject().AddComponent<Loader>();
				}

				return the_instance;
			}
		}

        //-----------------------------

        private string mSavePath;
        private bool mIsWebGL;
        private bool mInitialed = false;

		/// <summary>
		/// Reference header that IsBytesValid compares downloads against, allowing a constant shift
		/// on every byte.
		/// </summary>
		public static readonly byte[] AssetBundleOriginBytes
		= new byte[] { 85, 110, 105, 116, 121 }; //Unity

		public string SavePath
		{ get { return mSavePath; } }

		public bool Init(string savePath, bool isWebGL = false)
		{
			// A second call is refused and leaves the first save path in place.
			if (mInitialed)
			{
				Debug.LogError("!!! Loader Init can Only be called once");
				return false;
			}

			// A trailing slash is ensured because UrlToCachePath appends relative paths straight
			// onto this value; for example, "cache" becomes "cache/".
			mSavePath = savePath.EndsWith("/") ? savePath : savePath + "/";
			mIsWebGL = isWebGL;

			mInitialed = true;
			return true;
		}

		/// <summary>
		/// Reports whether url is already queued in the given category and, if so, writes that
		/// category into the_category. A null or empty url counts as handled without touching
		/// the_category, so Load keeps the request's own category.
		/// </summary>
		private bool IsUrlHandled(string url, int category, ref int the_category)
		{
			if (string.IsNullOrEmpty(url))
			{
				return true;
			}

			if (mLoadQueues.ContainsKey(category))
			{
				if (mLoadQueues[category].Contains(url))
				{
					the_category = category;
					return true;
				}
				return false;
			}

			return false;
		}

		/// <summary>
		/// Bypasses the queues. Data already kept in mManageDict under this address with a matching
		/// type goes straight to the callback; when the address is absent, a separate coroutine
		/// fetches it now.
		/// </summary>
		private void ProcessImmediateWWW(LoadInfo info)
		{
			string url = info.Url;
			ManageInfo m_info;
			if (mManageDict.TryGetValue(url, out m_info))
			{
				if (m_info.type == info.Type)
				{
					InvokeCallback(info.Callback, m_info.data, info.Param);
					return;
				}
			}
			else
			{
				StartCoroutine(DoProcessImmediateWWW(info));
			}
		}

		/// <summary>
		/// Does the same fetch-and-build steps as one RoutineUpdate pass, but without pause, cancel
		/// or duplicate handling, and it calls only this request's callback.
		/// </summary>
		private IEnumerator DoProcessImmediateWWW(LoadInfo info)
		{
			string url = info.Url;
			bool isWWW = true;
			object result = null;
			byte[] theBytes = null;
			if (mIsWebGL && url.IndexOf("http", StringComparison.Ordinal) != 0)
			{
				byte[] curBytes = File.ReadAllBytes(url);

				// Raw bytes are kept whenever they must be saved, decoded later or returned, so
				// the later steps work on the same array.
				if (info.IsSaveFile || info.NeedDecode || info.Type == WWWEnum.BYTES)
				{
					theBytes = curBytes;
				}

				if (info.Type == WWWEnum.TEXT)
				{
					result = System.Text.Encoding.UTF8.GetString(curBytes);
				}
				else if (info.Type == WWWEnum.BYTES)
				{
					if (!info.NeedDecode)
					{
						result = curBytes;
					}
				}
				else if (info.Type == WWWEnum.TEXTURE)
				{
					Debug.LogError("!!! Loader Unspoort load not encrypt local file TEXTURE: " + info.Url);
				}
				else if (info.Type == WWWEnum.ASSETBUNDLE)
				{
					if (!info.NeedDecode)
					{
						result = AssetBundle.LoadFromMemory(curBytes);
					}
				}
				else if (info.Type == WWWEnum.MAIN_ASSET)
				{
					if (!info.NeedDecode)
					{
						// The first asset name is loaded, then the bundle is unloaded with false,
						// which releases the bundle but keeps the loaded asset usable.
						AssetBundle assetBundle = AssetBundle.LoadFromMemory(curBytes);
						string[] names = assetBundle != null ? assetBundle.GetAllAssetNames() : null;
						if (names != null && names.Length > 0)
						{
							AssetBundleRequest abr = assetBundle.LoadAssetAsync(names[0]);
							yield return abr;
							result = abr.asset;
						}
						if (assetBundle != null)
						{
							assetBundle.Unload(false);
						}
					}
				}

				isWWW = false;
			}

			if (isWWW)
			{
				WWW www = null;
				if (info.Form != null)
					www = new WWW(url, info.Form);
				else
					www = new WWW(url);

				yield return www;

				if (!string.IsNullOrEmpty(www.error) || Is3GLoadFail(www, info, ref theBytes))
				{
					if (info.Url.Contains("file://"))
					{
						Debug.LogWarningFormat("!!! {0} \n{1}", www.error, info.Url);
					}
					else
					{
						Debug.LogErrorFormat("!!! {0} \n{1}", www.error, info.Url);
					}
					www.Dispose();
					InvokeCallback(info.Callback, null, info.Param);
					yield break;
				}

				if (info.IsSaveFile || info.NeedDecode || info.Type == WWWEnum.BYTES)
				{
					if (theBytes == null)
					{
						theBytes = www.bytes;
					}
				}

				if (info.Type == WWWEnum.TEXT)
				{
					result = www.text;
				}
				else if (info.Type == WWWEnum.BYTES)
				{
					if (!info.NeedDecode)
					{
						result = theBytes;
					}
				}
				else if (info.Type == WWWEnum.TEXTURE)
				{
					if (!info.NeedDecode)
					{
						Texture2D tex = www.texture;
						// Clamp wrap mode is set on every texture built from a download before it
						// is handed out.
						tex.wrapMode = TextureWrapMode.Clamp;
						result = tex;
					}
				}
				else if (info.Type == WWWEnum.ASSETBUNDLE)
				{
					if (!info.NeedDecode)
					{
						result = www.assetBundle;
					}
				}
				else if (info.Type == WWWEnum.MAIN_ASSET)
				{
					if (!info.NeedDecode)
					{
						AssetBundle assetBundle = www.assetBundle;
						string[] names = assetBundle != null ? assetBundle.GetAllAssetNames() : null;
						if (names != null && names.Length > 0)
						{
							AssetBundleRequest abr = assetBundle.LoadAssetAsync(names[0]);
							yield return abr;
							result = abr.asset;
						}
						if (assetBundle != null)
						{
							assetBundle.Unload(false);
						}
					}
				}

				www.Dispose();
				www = null;
			}

			// The saved bytes are the raw, still shifted download, because decoding happens after
			// this step.
			if (info.IsSaveFile)
			{
				SaveFile(url, theBytes);
			}

			if (!info.NeedDecode)
			{
				InvokeCallback(info.Callback, result, info.Param);
			}
			else if (info.Type == WWWEnum.TEXT)
			{
				// Text with NeedDecode is passed on as read, without decoding.
				InvokeCallback(info.Callback, result, info.Param);
			}
			else if (info.Type == WWWEnum.BYTES)
			{
				// DecryptDataNoAlloc changes the array in place, so theBytes itself becomes the
				// result.
				DecryptDataNoAlloc(theBytes);
				result = theBytes;
				InvokeCallback(info.Callback, result, info.Param);
			}
			else if (info.Type == WWWEnum.ASSETBUNDLE || info.Type == WWWEnum.MAIN_ASSET || info.Type == WWWEnum.TEXTURE)
			{
				// For bundle kinds, including TEXTURE when NeedDecode is set, the decoded bytes
				// are loaded as an asset bundle. TEXTURE and MAIN_ASSET then return the first
				// asset from LoadAllAssetsAsync.
				DecryptDataNoAlloc(theBytes);
				AssetBundleCreateRequest req = AssetBundle.LoadFromMemoryAsync(theBytes);
				yield return req;
				AssetBundle ab = req.assetBundle;
				req = null;
				if (ab == null)
				{
					Debug.LogError("!!! assetBundle error: " + info.Url);
				}

				if (info.Type == WWWEnum.ASSETBUNDLE)
				{
					result = ab;
					InvokeCallback(info.Callback, result, info.Param);
				}
				else
				{
					if (ab != null)
					{
						AssetBundleRequest abr = ab.LoadAllAssetsAsync();
						yield return abr;
						UnityEngine.Object[] allAssets = abr.allAssets;
						abr = null;
						if (allAssets != null && allAssets.Length > 0)
						{
							result = allAssets[0];
						}
						else
						{
							Debug.LogErrorFormat("assetBundle {0} has NO asset", info.Url);
						}
					}

					InvokeCallback(info.Callback, result, info.Param);
					// The bundle is unloaded with false only after the callback, so the asset
					// already handed out stays loaded.
					if (ab != null)
					{
						ab.Unload(false);
					}
				}
			}

			// This runs after the callback, so the result is cached only once the callbacks have
			// seen it; a null result is never cached.
			ProcessManagerTag(info, result);
		}

		/// <summary>
		/// Returns the data already kept under the address in mManageDict, or null. In every other
		/// case the result arrives later through the callback. Category must be zero or more
		/// because negative numbers are reserved for mirror queues.
		/// </summary>
		public object Load(LoadInfo info)
        {
            if (!mInitialed)
            {
                Debug.LogError("!!! Loader Init is Not be called");
                return null;
            }

            if (info.Category < 0)
            {
                Debug.LogError("!!! Category must >= 0");
                return null;
            }

			string url = info.Url;
			if (url.IndexOf("http", StringComparison.Ordinal) == 0)
			{
				int index = url.IndexOf("//", StringComparison.Ordinal);
				if (index > 0)
				{
					string prefix = url.Substring(0, index + "//".Length);
					string rest = url.Substring(index + "//".Length);
					rest = rest.Replace("//", "/");
					info.Url = prefix + rest;
				}
			}

			// Unless ForceLoadOriginURL is set, a request for an address already queued in its
			// category or its mirror joins that queue. Otherwise a saved copy on disk replaces the
			// remote address, or the request moves to the mirror queue.
			if (!info.ForceLoadOriginURL)
			{
				int containCategory = info.Category;
				bool isHandled = IsUrlHandled(info.Url, info.Category, ref containCategory) || IsUrlHandled(info.Url, -(info.Category + 1), ref containCategory);
				ProcessLocalExist(info, isHandled, containCategory);
			}

			// DownloadNow skips the queues and duplicate joining, and Load returns null here even
			// when the data is cached.
			if (info.DownloadNow)
			{
				ProcessImmediateWWW(info);
				return null;
			}

			int category = info.Category;
            // The queue and its coroutine are created on the first use of a category, mirror
            // categories included.
            if (!mLoadQueues.ContainsKey(category))
            {
                if (!SpawnCoroutine(category))
                {
                    return null;
                }
            }

			ManageInfo manageInfo;
			// A cache hit returns synchronously, and the callback is not invoked.
			if (mManageDict.TryGetValue(info.Url, out manageInfo))
			{
				return manageInfo.data;
			}

            LoadInfoQueue queue = mLoadQueues[category];
			string key = info.Url;
			LoadInfo curInfo;
			// When the same address is already queued, the new request waits in RestLoadInfo and
			// receives the first request's result through InvokeAll.
			if (queue.Contains(key, out curInfo))
			{
				// With InsertQueue, the queued request is taken out and re-added through Insert.
				// It carries over the newcomer's DontDestroy and ManageTag so that the shared
				// result is cached as the newcomer asks.
				if (info.InsertQueue && curInfo != null)
				{
					if (info.DontDestroy)
						curInfo.DontDestroy = true;
					if (!string.IsNullOrEmpty(info.ManageTag))
						curInfo.ManageTag = info.ManageTag;

					queue.Remove(curInfo);
					queue.Insert(curInfo);
				}

				List<LoadInfo> listInfo = null;
				if (queue.RestLoadInfo.TryGetValue(key, out listInfo))
				{
					// Flags set by the newcomer are copied onto every request already waiting for
					// the same address.
					if (info.DontDestroy)
						for (int i = 0; i < listInfo.Count; i++)
							listInfo[i].DontDestroy = true;
					if (!string.IsNullOrEmpty(info.ManageTag))
						for (int i = 0; i < listInfo.Count; i++)
							listInfo[i].ManageTag = info.ManageTag;

					listInfo.Add(info);
				}
				else
				{
					listInfo = new List<LoadInfo>();
					listInfo.Add(info);
					queue.RestLoadInfo.Add(key, listInfo);
				}
			}
			else
			{
				if (info.InsertQueue)
					queue.Insert(info);
				else
					queue.Enqueue(info);
			}

            return null;
        }

        /// <summary>
        /// Empties both the category's queue and its mirror -(category + 1), for example 0 and -1.
        /// Waiting duplicates are dropped unless they set ClearStillCallback.
        /// </summary>
        public void ClearQueue(int category)
        {
			LoadInfoQueue queue = null;
			if (mLoadQueues.TryGetValue(category, out queue))
			{
				queue.Clear();
				ClearRestLoadInfo(queue.RestLoadInfo);
			}

			int mirrorCategory = -(category + 1);
			if (mLoadQueues.TryGetValue(mirrorCategory, out queue))
			{
				queue.Clear();
				ClearRestLoadInfo(queue.RestLoadInfo);
			}
        }

		/// <summary>
		/// Matches are gathered first and removed afterwards. Lists left empty stay in the
		/// dictionary.
		/// </summary>
		private void ClearRestLoadInfo(Dictionary<string, List<LoadInfo>> dicts)
		{
			foreach(var iter in dicts.Values)
			{
				List<LoadInfo> toDelete = new List<LoadInfo>();
				for (int i = 0; i < iter.Count; i++)
				{
					if(!iter[i].ClearStillCallback)
						toDelete.Add(iter[i]);
				}

				for (int i = 0; i < toDelete.Count; i++)
				{
					iter.Remove(toDelete[i]);
				}
			}
		}

        /// <summary>
        /// Applies to every queue, mirror queues included.
        /// </summary>
        public void ClearAllQueues()
        {
			foreach (LoadInfoQueue queue in mLoadQueues.Values)
			{
				queue.Clear();
				ClearRestLoadInfo(queue.RestLoadInfo);
			}
        }

        /// <summary>
        /// Removes cached results that carry tag. Entries marked dontDestroy are kept unless
        /// isCleanDontDestroy is true. Keys are collected first because a Dictionary cannot be
        /// changed while it is enumerated.
        /// </summary>
        public void ClearManagedByTag(string tag, bool isCleanDontDestroy)
        {
            List<string> removeAssetPaths = new List<string>();
            foreach(KeyValuePair<string, ManageInfo> pairs in mManageDict)
            {
                ManageInfo info = pairs.Value;
                if (isCleanDontDestroy)
                {
                    if (info.manageTag == tag)
                    {
                        removeAssetPaths.Add(pairs.Key);
                    }
                }
                else
                {
                    if (info.manageTag == tag && (!info.dontDestroy))
                    {
                        removeAssetPaths.Add(pairs.Key);
                    }
                }
            }

            for(int i = 0; i < removeAssetPaths.Count; i++)
            {
                mManageDict.Remove(removeAssetPaths[i]);
            }
        }

        /// <summary>
        /// With isCleanDontDestroy everything is dropped; otherwise only entries without
        /// dontDestroy are removed, across all tags.
        /// </summary>
        public void ClearAllManaged(bool isCleanDontDestroy)
        {
            if (isCleanDontDestroy)
            {
                mManageDict.Clear();
            }
            else
            {
                List<string> removeAssetPaths = new List<string>();
                foreach (KeyValuePair<string, ManageInfo> pairs in mManageDict)
                {
                    ManageInfo info = pairs.Value;
                    if (info.dontDestroy == false)
                    {
						removeAssetPaths.Add(pairs.Key);
                    }
                }

                for (int i = 0; i < removeAssetPaths.Count; i++)
                {
                    mManageDict.Remove(removeAssetPaths[i]);
                }
            }
        }

        /// <summary>
        /// Pauses or resumes both the category and its mirror. A pause also aborts a WWW download
        /// in progress on that queue.
        /// </summary>
        public void SetQueuePauseState(int category, bool isPause)
        {
			LoadInfoQueue queue = null;
			if (mLoadQueues.TryGetValue(category, out queue))
			{
				queue.IsPausing = isPause;
			}

			int mirrorCategory = -(category + 1);
			if (mLoadQueues.TryGetValue(mirrorCategory, out queue))
			{
				queue.IsPausing = isPause;
			}
        }

        /// <summary>
        /// Runs an endless loop for one category, started by SpawnCoroutine. Each pass takes one
        /// request, serves it from mManageDict or fetches and builds it, calls its callback and
        /// those of waiting duplicates through InvokeAll, then caches the result by ManageTag. An
        /// empty or paused queue costs one frame per pass.
        /// </summary>
        private IEnumerator RoutineUpdate(int category)
        {
			LoadInfoQueue queue;
            if (!mLoadQueues.TryGetValue(category, out queue))
            {
                Debug.LogError("!!! RoutineUpdate Error category = " + category);
                yield break;
            }

            while (true)
            {
                if (queue.Count() > 0 && !queue.IsPausing)
                {
                    LoadInfo info = queue.Dequeue();
                    string url = info.Url;

					ManageInfo m_info;
					if (mManageDict.TryGetValue(url, out m_info))
					{
						if(m_info.type == info.Type)
						{
							InvokeCallback(info.Callback, m_info.data, info.Param);
						}
					}
					else
					{
						bool isWWW = true;
						object result = null;
						byte[] theBytes = null;
						// WebGL non-http addresses are read synchronously from disk, as in
						// DoProcessImmediateWWW.
						if (mIsWebGL && url.IndexOf("http", StringComparison.Ordinal) != 0)
						{
							byte[] curBytes = File.ReadAllBytes(url);

							if (info.IsSaveFile || info.NeedDecode || info.Type == WWWEnum.BYTES)
							{
								theBytes = curBytes;
							}

							if (info.Type == WWWEnum.TEXT)
							{
								result = System.Text.Encoding.UTF8.GetString(curBytes);
							}
							else if (info.Type == WWWEnum.BYTES)
							{
								if (!info.NeedDecode)
								{
									result = curBytes;
								}
							}
							else if (info.Type == WWWEnum.TEXTURE)
							{
								Debug.LogError("!!! Loader Unspoort load not encrypt local file TEXTURE: " + info.Url);
							}
							else if (info.Type == WWWEnum.ASSETBUNDLE)
							{
								if (!info.NeedDecode)
								{
									result = AssetBundle.LoadFromMemory(curBytes);
								}
							}
							else if (info.Type == WWWEnum.MAIN_ASSET)
							{
								if (!info.NeedDecode)
								{
									AssetBundle assetBundle = AssetBundle.LoadFromMemory(curBytes);
									string[] names = assetBundle != null ? assetBundle.GetAllAssetNames() : null;
									if (names != null && names.Length > 0)
									{
										AssetBundleRequest abr = assetBundle.LoadAssetAsync(names[0]);
										yield return abr;
										result = abr.asset;
									}
									if (assetBundle != null)
									{
										assetBundle.Unload(false);
									}
								}
							}

							isWWW = false;
						}

                        // AssetBundleFromLocalFile skips WWW entirely: theBytes stays null, and
                        // the bundle is opened from the file path further down.
                        if(isWWW && !info.AssetBundleFromLocalFile)
                        {
							// IsCancelled is reset for this download, and CurrentWWWUrl names the
							// active address only while it runs.
							queue.IsCancelled = false;
                            queue.CurrentWWWUrl = url;
							WWW www = null;
							if (info.Form != null)
								www = new WWW(url, info.Form);
							else
								www = new WWW(url);

                            // The download is polled every frame instead of yielding the WWW, so
                            // that a pause can abort it.
                            while (!www.isDone)
                            {
								if(queue.IsPausing)
								{
									www.Dispose();
									www = null;
									break;
								}

                                yield return null;
                            }
                            queue.CurrentWWWUrl = null;

							// A download that finished before the pause is handled as usual.
							if (www == null)
							{
								continue;
							}

							// A request flagged as cancelled during the download is dropped
							// without callbacks unless ClearStillCallback is set.
							if(queue.IsCancelled && !info.ClearStillCallback)
							{
								www.Dispose();
								continue;
							}

							// A failure reports null to this request and to every waiting
							// duplicate.
							if (!string.IsNullOrEmpty(www.error) || Is3GLoadFail(www, info, ref theBytes))
							{
                                if (info.Url.Contains("file://"))
                                {
                                    Debug.LogWarningFormat("!!! {0} \n{1}", www.error, info.Url);
                                }
                                else
                                {
                                    Debug.LogErrorFormat("!!! {0} \n{1}", www.error, info.Url);
                                }
								www.Dispose();
								InvokeAll(queue, info, null);
								continue;
							}

							if (info.IsSaveFile || info.NeedDecode || info.Type == WWWEnum.BYTES)
							{
								if (theBytes == null)
								{
									theBytes = www.bytes;
								}
							}

                            if (info.Type == WWWEnum.TEXT)
                            {
                                result = www.text;
                            }
							else if (info.Type == WWWEnum.BYTES)
							{
								if (!info.NeedDecode)
								{
									result = theBytes;
								}
							}
                            else if(info.Type == WWWEnum.TEXTURE)
                            {
                                if (!info.NeedDecode)
								{
									Texture2D tex = www.texture;
									tex.wrapMode = TextureWrapMode.Clamp;
                                    result = tex;
                                }
                            }
                            else if(info.Type == WWWEnum.ASSETBUNDLE)
                            {
                                if (!info.NeedDecode)
                                {
                                    result = www.assetBundle;
                                }
                            }
                            else if (info.Type == WWWEnum.MAIN_ASSET)
                            {
                                if (!info.NeedDecode)
                                {
									AssetBundle assetBundle = www.assetBundle;
									string[] names = assetBundle != null ? assetBundle.GetAllAssetNames() : null;
									if (names != null && names.Length > 0)
									{
										AssetBundleRequest abr = assetBundle.LoadAssetAsync(names[0]);
										yield return abr;
										result = abr.asset;
									}
									if (assetBundle != null)
									{
										assetBundle.Unload(false);
									}
                                }
                            }

							www.Dispose();
							www = null;
                        }

						if (info.IsSaveFile)
						{
							SaveFile(url, theBytes);
						}

                        // Plain results go straight to the callbacks; NeedDecode or
                        // AssetBundleFromLocalFile take the branch below.
                        if (!info.NeedDecode && !info.AssetBundleFromLocalFile)
                        {
                            InvokeAll(queue, info, result);
                        }
                        else
                        {
							if (info.Type == WWWEnum.TEXT)
							{
								InvokeAll(queue, info, result);
							}
							else if (info.Type == WWWEnum.BYTES)
							{
								DecryptDataNoAlloc(theBytes);
								result = theBytes;
								InvokeAll(queue, info, result);
							}
							else if (info.Type == WWWEnum.ASSETBUNDLE || info.Type == WWWEnum.MAIN_ASSET || info.Type == WWWEnum.TEXTURE) // handle asset bundle now
							{
								if(!info.AssetBundleFromLocalFile)
								{
									DecryptDataNoAlloc(theBytes);
								}
								else
								{
									if(url.IndexOf("file:///", StringComparison.Ordinal) == 0)
									{
										url = url.Substring(8);
									}
								}

								// Decoded bytes are loaded from memory, while local files are
								// loaded straight from the path.
								AssetBundleCreateRequest req = !info.AssetBundleFromLocalFile
									? AssetBundle.LoadFromMemoryAsync(theBytes)
									: AssetBundle.LoadFromFileAsync(url);
								
								yield return req;
								AssetBundle ab = req.assetBundle;
								req = null;
								if (ab == null)
								{
									Debug.LogError("!!! assetBundle error: " + info.Url);
								}

								if (info.Type == WWWEnum.ASSETBUNDLE)
								{
									result = ab;
									InvokeAll(queue, info, result);
								}
								else
								{
									if (ab != null)
									{
										AssetBundleRequest abr = ab.LoadAllAssetsAsync();
										yield return abr;
										UnityEngine.Object[] allAssets = abr.allAssets;
										abr = null;
										if (allAssets != null && allAssets.Length > 0)
										{
											result = allAssets[0];
										}
										else
										{
											Debug.LogErrorFormat("assetBundle {0} has NO asset", info.Url);
										}
									}

									InvokeAll(queue, info, result);
									if (ab != null)
									{
										ab.Unload(false);
									}
								}
							}
                        }

                        //结果统一管理
						ProcessManagerTag(info, result);

						// The locals are cleared so the coroutine does not hold large arrays or
						// objects while it waits through the next frames.
						result = null;
						theBytes = null;
					}
				}
				else
                {
					yield return null;
				}
			}
        }

		private void ProcessManagerTag(LoadInfo info, object result)
		{
			if (!string.IsNullOrEmpty(info.ManageTag) && result != null)
			{
				ManageInfo m_info = new ManageInfo();
				m_info.manageTag = info.ManageTag;
				m_info.data = result;
				m_info.type = info.Type;
				m_info.dontDestroy = info.DontDestroy;

				string cachePath = info.Url;
				if (info.IsSaveFile && cachePath.IndexOf("http", StringComparison.Ordinal) == 0)
				{
					cachePath = mIsWebGL ? UrlToCachePath(cachePath) : "file:///" + UrlToCachePath(cachePath);
				}

				mManageDict[cachePath] = m_info;
			}
		}

        /// <summary>
        /// Calls the finished request's callback, then each waiting duplicate's callback with the
        /// same result. It then removes the address from RestLoadInfo so a later request starts
        /// fresh.
        /// </summary>
        private void InvokeAll(LoadInfoQueue queue, LoadInfo info, object result)
        {
            //当前 Callback
            InvokeCallback(info.Callback, result, info.Param);

            //收集起来的 Callback
            List<LoadInfo> restInfos = null;
            string key = info.Url;
            if (queue.RestLoadInfo.TryGetValue(key, out restInfos))
            {
                foreach (LoadInfo ri in restInfos)
                {
                    InvokeCallback(ri.Callback, result, ri.Param);
                }
                restInfos.Clear();
                queue.RestLoadInfo.Remove(key);
            }

        }

        /// <summary>
        /// The queue is stored before StartCoroutine because RoutineUpdate looks it up at once and
        /// stops if it is missing. Any exception gives false, and Load then gives up on the
        /// request.
        /// </summary>
        private bool SpawnCoroutine(int category)
        {
			try
			{
				LoadInfoQueue queue = new LoadInfoQueue();
				mLoadQueues[category] = queue;
				StartCoroutine(RoutineUpdate(category));
				return true;
			}
			catch(Exception)
			{
			}

			return false;
        }

        /// <summary>
        /// Skips callbacks whose target or Param is a destroyed Unity object. Exceptions thrown by
        /// the callback are logged so that the calling coroutine keeps running.
        /// </summary>
        private void InvokeCallback(LoadCallback callback, object obj, object param)
        {
			try
			{
				if (callback != null && ShouldCallbackBeCalled(callback) && ShouldParamNotBeDestroyed(param))
				{
					callback(obj, param);
				}
			}
			catch(Exception e)
			{
				Debug.LogError("!!! InvokeCallback " + e.Message);
			}
        }

		/// <summary>
		/// A duplicate adopts the category that already holds its address. Otherwise an http
		/// address with a saved copy at UrlToCachePath is redirected to that file and is not saved
		/// again. Without a copy, it moves to the mirror queue when IsChangeCategory is set; for
		/// example, category 2 becomes -3.
		/// </summary>
		private void ProcessLocalExist(LoadInfo info, bool isHandled, int containCategory)
		{
			if (isHandled)
			{
				info.Category = containCategory;
				return;
			}

			string url = info.Url;
			if (url.IndexOf("http", StringComparison.Ordinal) == 0)
			{
				string cachePath = UrlToCachePath(url);
				if (File.Exists(cachePath))
				{
					info.Url = mIsWebGL ? cachePath : "file:///" + cachePath;
					info.IsSaveFile = false;
					return;
				}
				else
				{
					if (info.IsChangeCategory)
					{
						info.Category = -(info.Category + 1);
					}
				}
			}
		}

		public string GetLocalPathFromUrl(string url)
		{
			return UrlToCachePath(url);
		}

		private string UrlToCachePath(string url)
		{
			if (url.IndexOf("http", StringComparison.Ordinal) != 0)
			{
				return mSavePath + url.GetHashCode();
			}

			try
			{
				int index = url.IndexOf('/', 8);
				index++;
				return mSavePath + url.Substring(index);
			}
			catch
			{
			}

			return mSavePath + url.GetHashCode();
		}

		private bool IsByteStartWith(byte[] originBytes, byte[] compareBytes)
		{
			if (originBytes == null || compareBytes == null)
				return false;

			int originBytesLen = originBytes.Length;
			int compareBytesLen = compareBytes.Length;
			if (originBytesLen == 0 || compareBytesLen == 0)
				return false;

			if (compareBytesLen <= originBytesLen)
			{
				bool result = true;
				for (int i = 0; i < compareBytesLen; i++)
				{
					if (originBytes[i] != compareBytes[i])
					{
						result = false;
						break;
					}
				}

				return result;
			}

			return false;
		}

		/// <summary>
		/// Counts a download as failed only on a carrier data network, only for ASSETBUNDLE and
		/// MAIN_ASSET, and only when its header fails IsBytesValid. The bytes read here stay in
		/// theBytes for the caller.
		/// </summary>
		private bool Is3GLoadFail(WWW www, LoadInfo info, ref byte[] theBytes)
		{
			if (Application.internetReachability != NetworkReachability.ReachableViaCarrierDataNetwork)
				return false;

			if (info.Type == WWWEnum.ASSETBUNDLE || info.Type == WWWEnum.MAIN_ASSET)
			{
				if (theBytes == null)
				{
					theBytes = www.bytes;
				}

				if (!IsBytesValid(theBytes))
				{
					return true;
				}

				return false;
			}

			return false;
		}

		/// <summary>
		/// Accepts data whose first bytes all differ from AssetBundleOriginBytes by the same amount
		/// modulo 256, so a uniformly shifted header still passes. If every byte is 1 higher, each
		/// offset is 1 and the result is true; a byte 1 lower gives -1, raised to 255. Data shorter
		/// than the reference fails.
		/// </summary>
		private bool IsBytesValid(byte[] theBytes)
		{
			int stride = AssetBundleOriginBytes.Length;
			if (theBytes.Length < stride)
			{
				return false;
			}

			int off = theBytes[0] - AssetBundleOriginBytes[0];
			while (off < 0)
			{
				off += 256;
			}

			for (int i = 1; i < stride; i++)
			{
				int off2 = theBytes[i] - AssetBundleOriginBytes[i];
				while (off2 < 0)
				{
					off2 += 256;
				}

				if (off2 != off)
				{
					return false;
				}
			}
			return true;
		}

        /// <summary>
        /// Writes bytes to the cache path of url, first creating its directory from the part before
        /// the last '/'. On WebGL the page's SyncFiles function is then called through
        /// Application.ExternalCall.
        /// </summary>
        private void SaveFile(string url, byte[] bytes)
        {
			string cachePath = UrlToCachePath(url);
			string dir = cachePath.Substring(0, cachePath.LastIndexOf('/'));
			if (!Directory.Exists(dir))
			{
				Directory.CreateDirectory(dir);
			}
			File.WriteAllBytes(cachePath, bytes);

            if (mIsWebGL)
            {
                Application.ExternalCall("SyncFiles");
            }
        }

        /// <summary>
        /// Static methods pass. Instance methods need a target that is non-null and, for Unity
        /// objects, not destroyed, which Equals(null) reports.
        /// </summary>
        private bool ShouldCallbackBeCalled(LoadCallback callback)
        {
            if (callback.Method.IsStatic || (callback.Target != null && !callback.Target.Equals(null)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// False only for a Unity object that has been destroyed; null and all other params pass.
        /// </summary>
        private bool ShouldParamNotBeDestroyed(object param)
        {
            if (param is UnityEngine.Object o)
            {
				if (o.Equals(null))
				{
					return false;
				}

				return true;
            }
            return true;
        }

		/// <summary>
		/// Shifts each byte down in place by (i &gt;&gt; 9) + 1, wrapping below zero. Bytes 0 to
		/// 511 drop by 1, 512 to 1023 by 2, and so on; for example, byte 1000 with value 5 becomes
		/// 3. An empty array is left unchanged.
		/// </summary>
		public static void DecryptDataNoAlloc(byte[] input)
		{
			int staticKey = 0;
			for (int i = input.Length - 1; i >= 0; --i)
			{
				staticKey = (i >> 9) + 1;
				input[i] = (byte)(input[i] - staticKey);
			}
		}
	}
}
