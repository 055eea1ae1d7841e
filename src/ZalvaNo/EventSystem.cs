/*
 * Keeps a list of listener delegates for each event id, all sharing one Action<T> type, and calls
 * them in order from Trigger. RemoveListener queues the delegate in a removal map, and DoRemove
 * applies that queue. While the id is being triggered, DoRemove leaves the queue alone. Trigger
 * also queues listeners whose target object has been destroyed. Listener errors go to the static
 * logger, or to Unity's error log when no logger is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaNo
{
    public class EventSystem<EventId>
    {
        /// <summary>
        /// No list here is left empty, because DoRemove deletes the entry once its last listener
        /// goes; this is what lets AddListener read list[0].
        /// </summary>
        private Dictionary<EventId, List<Delegate>> _eventDictionary = new Dictionary<EventId, List<Delegate>>();

        /// <summary>
        /// Delegates waiting to be removed, keyed by id; RemoveListener and Trigger fill it and
        /// DoRemove empties it.
        /// </summary>
        private Dictionary<EventId, List<Delegate>> _removeDictionary = new Dictionary<EventId, List<Delegate>>();

        private Dictionary<EventId, bool> _triggeringDictionary = new Dictionary<EventId, bool>();

        public static Action<string> logger;

        private static void LogOut(string str)
        {
            if (logger != null)
            {
                logger(str);
            }
            else
            {
                Debug.LogError(str);
            }
        }

        public void AddListener<T>(EventId eventId, Action<T> action)
        {
            List<Delegate> list;
            if (!_eventDictionary.ContainsKey(eventId))
            {
                list = new List<Delegate>(1);
                list.Add(action);
                _eventDictionary.Add(eventId, list);
            }
            else
            {
                list = _eventDictionary[eventId];
                // All listeners for an id must have the same delegate type, so adding an
                // Action<string> to an id that holds an Action<int> throws. The same delegate may
                // be added twice and is then called once per copy.
                if (action.GetType() != list[0].GetType())
                {
                    throw new Exception(string.Format("Add event failed, Event is {0}. Type is {1}, Type added is {2}.", eventId, list[0].GetType().Name, action.GetType().Name));
                }
                list.Add(action);
            }
        }

        public void RemoveListener<T>(EventId eventId, Action<T> action)
        {
            List<Delegate> list;
            if (_removeDictionary.TryGetValue(eventId, out list))
            {
                list.Add(action);
            }
            else
            {
                list = new List<Delegate>(1);
                list.Add(action);
                _removeDictionary.Add(eventId, list);
            }

            DoRemove(eventId);
        }

        private void DoRemove(EventId eventId)
        {
            bool triggering = false;
            // During a trigger of this id, the queued removals stay in place until the DoRemove
            // call at the end of Trigger.
            if (_triggeringDictionary.TryGetValue(eventId, out triggering) && triggering)
            {
                return;
            }

            List<Delegate> removeList;
            List<Delegate> listeners;
            if (_removeDictionary.TryGetValue(eventId, out removeList) && _eventDictionary.TryGetValue(eventId, out listeners))
            {
                for (int i = 0; i < removeList.Count; i++)
                {
                    // List.Remove takes out only the first equal delegate, so one queued removal
                    // undoes one AddListener.
                    listeners.Remove(removeList[i]);
                }

                if (listeners.Count == 0)
                {
                    _eventDictionary.Remove(eventId);
                }
            }

            _removeDictionary.Remove(eventId);
        }

        public void Trigger<T>(EventId eventId, T param)
        {
            // A nested Trigger for the same id puts the flag back as it found it, so only the
            // outermost call applies queued removals and its loop keeps the list it counted.
            bool wasTriggering;
            _triggeringDictionary.TryGetValue(eventId, out wasTriggering);
            _triggeringDictionary[eventId] = true;
            List<Delegate> listeners;
            if (_eventDictionary.TryGetValue(eventId, out listeners))
            {
                List<Delegate> destroyedList = null;
                // The count is read once, so listeners added during this pass wait for the next
                // Trigger. Removals are only queued, so the indices stay valid.
                for (int i = 0, count = listeners.Count; i < count; i++)
                {
                    Action<T> action = listeners[i] as Action<T>;
                    if (null != action)
                    {
                        // Static methods always run. An instance method runs only if its target is
                        // non-null and not a destroyed Unity object, which reports Equals(null) as
                        // true. Otherwise the method is collected for removal.
                        if (action.Method.IsStatic || (action.Target != null && !action.Target.Equals(null)))
                        {
                            try
                            {
                                action(param);
                            }
                            catch (Exception e)
                            {
                                // A failing listener is logged, and the loop goes on to the next
                                // one.
                                LogOut(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        else
                        {
                            if (destroyedList == null)
                            {
                                destroyedList = new List<Delegate>();
                            }

                            destroyedList.Add(action);
                        }
                    }
                    else
                    {
                        // The flag is put back before throwing, so later removals for this id
                        // are not postponed.
                        _triggeringDictionary[eventId] = wasTriggering;
                        throw new Exception("wrong paramter, the type should be" + listeners[i].GetType());
                    }
                }

                _triggeringDictionary[eventId] = wasTriggering;
                if (destroyedList != null)
                {
                    if (!_removeDictionary.ContainsKey(eventId))
                    {
                        _removeDictionary.Add(eventId, destroyedList);
                    }
                    else
                    {
                        _removeDictionary[eventId].AddRange(destroyedList);
                    }
                }

                DoRemove(eventId);
            }
            else
            {
                _triggeringDictionary[eventId] = wasTriggering;
            }
        }
    }
}
