using System.Collections.Generic;

namespace ZalvaNo
{
    /// <summary>
    /// One category's requests, waiting in order, with the URL being downloaded and the requests
    /// that wait for a URL already queued or downloading.
    /// </summary>
    public class LoadInfoQueue
    {
        private List<LoadInfo> queue = new List<LoadInfo>();

        public Dictionary<string, List<LoadInfo>> RestLoadInfo = new Dictionary<string, List<LoadInfo>>();

        public bool IsPausing { get; set; }

        /// <summary>
        /// Set by Clear; the routine drops the download in progress unless it asked for
        /// ClearStillCallback.
        /// </summary>
        public bool IsCancelled { get; set; }

        public string CurrentWWWUrl { get; set; }

        public int Count()
        {
            return queue.Count;
        }

        public void Enqueue(LoadInfo info)
        {
            queue.Add(info);
        }

        public void Insert(LoadInfo info)
        {
            queue.Insert(0, info);
        }

        public void Remove(LoadInfo info)
        {
            queue.Remove(info);
        }

        public LoadInfo Dequeue()
        {
            LoadInfo info = queue[0];
            queue.RemoveAt(0);
            return info;
        }

        public bool Contains(string url)
        {
            LoadInfo info;
            return Contains(url, out info);
        }

        /// <summary>
        /// Also true for the URL being downloaded, with a null info since it has left the queue.
        /// </summary>
        public bool Contains(string url, out LoadInfo info)
        {
            info = queue.Find(x => x.Url == url);
            return info != null || url == CurrentWWWUrl;
        }

        /// <summary>
        /// Empties the queue and cancels the download in progress; RestLoadInfo is left to the
        /// Loader.
        /// </summary>
        public void Clear()
        {
            queue.Clear();
            IsCancelled = true;
        }
    }
}
