/*
 * Holds one load request for Loader: the address, the kind of result wanted, the queue number, and
 * option flags that steer caching, decoding, queue placement and callbacks. The constructor sets
 * every option to its off state except IsChangeCategory, which starts true.
 */
using UnityEngine;

namespace ZalvaNo
{
    public class LoadInfo
    {
        private string url;
		private WWWEnum type;
		private int category;

		public LoadInfo(string url, WWWEnum type, int category)
		{
			this.url = url;
			this.type = type;
			this.category = category;

			this.Callback = null;
			this.ManageTag = null;
			this.DontDestroy = false;
			this.IsSaveFile = false;
			this.Param = null;
			this.NeedDecode = false;
			this.Form = null;
			// True by default, so Loader moves a remote address that has no saved copy to the
			// mirror queue -(Category + 1).
			this.IsChangeCategory = true;
			this.ClearStillCallback = false;
			this.ForceLoadOriginURL = false;
			this.DownloadNow = false;
			this.AssetBundleFromLocalFile = false;
			this.InsertQueue = false;
		}

		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		public WWWEnum Type
		{
			get { return type; }
			set { type = value; }
		}

		public int Category
		{
			get { return category; }
			set { category = value; }
		}

		public LoadCallback Callback { get; set; }

		public string ManageTag { get; set; }

		public bool DontDestroy { get; set; }

		public bool IsSaveFile { get; set; }

		public object Param { get; set; }

		public bool NeedDecode { get; set; }

		public WWWForm Form { get; set; }

		public bool IsChangeCategory { get; set; }

		public bool ClearStillCallback { get; set; }

		public bool ForceLoadOriginURL { get; set; }

		public bool DownloadNow { get; set; }

		public bool AssetBundleFromLocalFile { get; set; }

		public bool InsertQueue { get; set; }
	}
}
