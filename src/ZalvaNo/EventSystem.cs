using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalvaNo
{
    /// <summary>
    /// Listeners are stored per event id; every delegate under one id must have the same exact
    /// delegate type as the first one added.
    /// </summary>
    public class EventSystem<EventId>
    {
        private Dictionary<EventId, List<Delegate>> _newEventDictionary = new Dictionary<EventId, List<Delegate>>();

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
            if (!_newEventDictionary.ContainsKey(eventId))
            {
                list = new List<Delegate>(1);
                list.Add(action);
                _newEventDictionary.Add(eventId, list);
            }
            else
            {
                List<Delegate> list2 = _newEventDictionary[eventId];
                // Only the first entry's type is compared, so the first AddListener call fixes the
                // payload type for that id until all its listeners are removed.
                if (action.GetType() != list2[0].GetType())
                {
                    throw new Exception(string.Format("Add event failed, Event is {0}. Type is {1}, Type added is {2}.", eventId, list2[0].GetType().Name, action.GetType().Name));
                }
                list2.Add(action);
            }
        }

        /// <summary>
        /// Removal is queued first and then applied by DoRemove, which postpones it while this id
        /// is being triggered so the list being iterated is never changed.
        /// </summary>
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

        private void DoRemove(EventId type)
        {
            bool value = false;
            // While a Trigger for this id is running, pending removals stay queued; Trigger
            // applies them once its loop ends.
            if (_triggeringDictionary.TryGetValue(type, out value) && value)
            {
                return;
            }

            List<Delegate> value2;
            List<Delegate> value3;
            if (_removeDictionary.TryGetValue(type, out value2) && _newEventDictionary.TryGetValue(type, out value3))
            {
                for (int i = 0; i < value2.Count; i++)
                {
                    value3.Remove(value2[i]);
                }

                // An id with no listeners left is dropped, so a later AddListener may register a
                // different delegate type for it.
                if (value3.Count == 0)
                {
                    _newEventDictionary.Remove(type);
                }
            }

            // Queued removals for the id are discarded here even when the id had no listeners, so
            // removing an unknown listener has no lasting effect.
            _removeDictionary.Remove(type);
        }

        public void Trigger<T>(EventId eventId, T param)
        {
            // A nested Trigger for the same id puts the flag back as it found it, so only the
            // outermost call applies queued removals and its loop keeps the list it counted.
            bool wasTriggering;
            _triggeringDictionary.TryGetValue(eventId, out wasTriggering);
            _triggeringDictionary[eventId] = true;
            List<Delegate> value;
            if (_newEventDictionary.TryGetValue(eventId, out value))
            {
                List<Delegate> list = null;
                int i = 0;
                // The count is read once, so listeners added during this trigger are not called
                // until the next one.
                for (int count = value.Count; i < count; i++)
                {
                    Action<T> action = value[i] as Action<T>;
                    if (null != action)
                    {
                        // A Unity object that was destroyed compares equal to null, so instance
                        // listeners on destroyed objects are skipped and queued for removal
                        // instead of called.
                        if (action.Method.IsStatic || (action.Target != null && !action.Target.Equals(null)))
                        {
                            // One failing listener is logged and the remaining ones still run.
                            try
                            {
                                (action as Action<T>)(param);
                            }
                            catch (Exception e)
                            {
                                LogOut(e.Message + "\n" + e.StackTrace);
                            }
                        }
                        else
                        {
                            if (list == null)
                            {
                                list = new List<Delegate>();
                            }

                            list.Add(action);
                        }
                    }
                    else
                    {
                        // The flag is put back before throwing, so later removals for this id
                        // are not postponed.
                        _triggeringDictionary[eventId] = wasTriggering;
                        throw new Exception("wrong paramter, the type should be" + value[i].GetType());
                    }
                }

                _triggeringDictionary[eventId] = wasTriggering;
                if (list != null)
                {
                    if (!_removeDictionary.ContainsKey(eventId))
                    {
                        _removeDictionary.Add(eventId, list);
                    }
                    else
                    {
                        _removeDictionary[eventId].AddRange(list);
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
