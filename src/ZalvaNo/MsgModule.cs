/*
 * Queues messages as id and parameter pairs and passes them, one at a time in queue order, to an
 * EventSystem<object> from Unity's Update. Every access to the queue is locked, so other threads
 * may post, while listeners run outside the lock. With executeRightNow the queue is skipped and
 * the event fires at once on the calling thread.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaNo
{
    public class MsgModule : MonoBehaviour
    {
        private class Message
        {
            public object id;

            public object param;

            public Message(object id, object param)
            {
                this.id = id;
                this.param = param;
            }
        }

        private List<Message> msgQueue = new List<Message>();

        private EventSystem<object> eventSystem = new EventSystem<object>();

        public static MsgModule Create(string name)
        {
            GameObject gameObject = new GameObject();
            if (name != null)
            {
                gameObject.name = name;
            }
            return gameObject.AddComponent<MsgModule>();
        }

        public static void Destroy(MsgModule msgModule)
        {
            Object.Destroy(msgModule.gameObject);
        }

        public void Clear()
        {
            ClearMsg();
            ClearListener();
        }

        public void ClearListener()
        {
            // Replacing the whole EventSystem drops every listener and any pending removals at
            // once.
            eventSystem = new EventSystem<object>();
        }

        public void ClearMsg()
        {
            lock (msgQueue)
            {
                msgQueue.Clear();
            }
        }

        public void AddListener(object id, System.Action<object> action)
        {
            eventSystem.AddListener(id, action);
        }

        public void RemoveListener(object id, System.Action<object> action)
        {
            eventSystem.RemoveListener(id, action);
        }

        public void SendMsg(object id, object param)
        {
            SendMsg(id, param, false);
        }

        public void SendMsg(object id, object param, bool executeRightNow)
        {
            if (executeRightNow)
            {
                eventSystem.Trigger(id, param);
                return;
            }

            lock (msgQueue)
            {
                msgQueue.Add(new Message(id, param));
            }
        }

        public void InsertMsg(object id, object param)
        {
            lock (msgQueue)
            {
                // Put at the front, so it is dispatched before all messages already waiting.
                msgQueue.Insert(0, new Message(id, param));
            }
        }

        private void Update()
        {
            // Messages that listeners post during this loop are handled in the same frame, because
            // the loop runs until the queue is empty.
            while (!isMsgQueueEmpty())
            {
                ProcessOneMsg();
            }
        }

        private void ProcessOneMsg()
        {
            Message message = null;
            lock (msgQueue)
            {
                if (msgQueue.Count > 0)
                {
                    // The message is taken out under the lock and triggered after the lock is
                    // released, so a slow listener does not hold up threads posting messages.
                    message = msgQueue[0];
                    msgQueue.RemoveAt(0);
                }
            }

            if (message != null)
            {
                eventSystem.Trigger(message.id, message.param);
            }
        }

        private bool isMsgQueueEmpty()
        {
            lock (msgQueue)
            {
                if (msgQueue.Count > 0)
                {
                    return false;
                }
                return true;
            }
        }

        private void OnDestroy()
        {
            // Drops pending messages and listeners along with the component.
            Clear();
        }
    }
}
