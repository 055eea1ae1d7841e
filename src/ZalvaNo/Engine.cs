/*
 * Creates one Engine lazily on the first read of Instance. Init makes its GameObject only once,
 * and later calls return at once. GetGameObject gives null until Init has run.
 */
using UnityEngine;

namespace ZalvaNo
{
    /// <summary>
    /// Owns the one shared GameObject that MsgDispatch and Loader put their components on.
    /// </summary>
    public class Engine
    {
        private static Engine instance = null;

        public static Engine Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Engine();
                }

                return instance;
            }
        }

        private GameObject gameObject = null;

        public bool IsInitialed { get; private set; }

        public void Init()
        {
            if (IsInitialed)
            {
                return;
            }

            gameObject = new GameObject("Engine");
            IsInitialed = true;
        }

        public GameObject GetGameObject()
        {
            return gameObject;
        }
    }
}
