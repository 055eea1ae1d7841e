/*
 * Static entry point that forwards listener and message calls to one MsgModule component. On first
 * use it calls Engine.Instance.Init when IsInitialed is false, then adds the component to the game
 * object from Engine.Instance.GetGameObject(). When that game object is null the getter returns
 * null, and every forwarding method then does nothing.
 */
using System;
using UnityEngine;

namespace ZalvaNo
{
    public class MsgDispatch
    {
        private static MsgModule _instance;

        private static MsgModule instance
        {
            get
            {               
                if (_instance == null)
                {
                    if (!Engine.Instance.IsInitialed)
                    {
                        Engine.Instance.Init();
                    }
                    if (Engine.Instance.GetGameObject() == null) {
                        // Nothing is cached in this case, so the next call tries again.
                        return null;
                    }
                    _instance = Engine.Instance.GetGameObject().AddComponent<MsgModule>();                    
                }

                return _instance;
            }
        }

        /// <summary>
        /// Creates the component before its first use; once the instance exists, this does nothing.
        /// </summary>
        public static void Init()
        {
            if (_instance == null)
            {
                if (!Engine.Instance.IsInitialed)
                {
                    Engine.Instance.Init();
                }
                _instance = Engine.Instance.GetGameObject().AddComponent<MsgModule>();
            }
        }

        public static void AddListener(object id, Action<object> action)
        {
            if (instance != null)
            {
                // A boxed long and a boxed int never match as object keys, so long ids are
                // narrowed to int to reach the same listeners as int ids. Convert.ToInt32 throws
                // OverflowException for values outside the int range.
                if (id is long)
                {
                    id = Convert.ToInt32(id);
                }
                instance.AddListener(id, action);
            }
        }

        public static void RemoveListener(object id, Action<object> action)
        {
            if (instance != null)
            {
                if (id is long)
                {
                    id = Convert.ToInt32(id);
                }
                instance.RemoveListener(id, action);
            }
        }

        public static void SendMsg(object id, object param, bool executeRightNow = false)
        {
            if (instance != null)
            {
                if (id is long)
                {
                    id = Convert.ToInt32(id);
                }
                instance.SendMsg(id, param, executeRightNow);
            }
        }

        public static void InsertMsg(object id, object param)
        {
            if (instance != null)
            {
                if (id is long)
                {
                    id = Convert.ToInt32(id);
                }
                instance.InsertMsg(id, param);
            }
        }

        public static void Clear()
        {
            if (instance != null)
            {
                instance.Clear();
            }
        }
    }
}
