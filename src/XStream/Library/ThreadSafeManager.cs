using System;
using System.Collections.Generic;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Holds named items behind one lock, so every member sees a consistent dictionary. Values
    /// equal to default(T) are always refused, so the store never holds null, or zero for numeric
    /// T.
    /// </summary>
    public sealed class ThreadSafeManager<T>
    {
        object _threadSynObj = new object();
        private Dictionary<string, T> _synchronizedObjects { get; set; }
        private notLog4Net _Logger { get; set; }

        public ThreadSafeManager(notLog4Net logger)
        {
            _Logger = logger;
            _synchronizedObjects = new Dictionary<string, T>();
        }
        public int GetItemCount()
        {
            lock (_threadSynObj)
            {
                return _synchronizedObjects.Count;
            }
        }
        public void Clear()
        {
            lock (_threadSynObj)
            {
                _synchronizedObjects.Clear();
            }
        }
        /// <summary>
        /// Since default(T) is never stored, a default(T) result always means the name was not
        /// found.
        /// </summary>
        public T GetItemFromInstanceList(string objectName)
        {
            lock (_threadSynObj)
            {
                if (_synchronizedObjects.ContainsKey(objectName))
                {
                    return _synchronizedObjects[objectName];
                }
            }

            return default(T);
        }
        /// <summary>
        /// Returns a copy taken under the lock. Later adds and removes do not change the returned
        /// list.
        /// </summary>
        public List<T> GetAllItemsFromInstanceList()
        {
            var allItems = new List<T>();

            lock (_threadSynObj)
            {
                foreach (var item in _synchronizedObjects)
                {
                    allItems.Add(item.Value);
                }
            }

            return allItems;
        }
        /// <summary>
        /// The item is stored under a new Guid key. Duplicates are found by value equality through
        /// a linear scan, so the same value is never added twice this way.
        /// </summary>
        public bool SafelyAddItemToInstanceList(T objectVal)
        {
            if (EqualityComparer<T>.Default.Equals(objectVal ,default(T)))
            {
                _Logger?.Error("An attempt was made to add a null item to the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?", null);

                // If it didn't exist in the list and we tried to add a null, it didn't actually happen.
                return false;
            }

            lock (_threadSynObj)
            {
                if (_synchronizedObjects.ContainsValue(objectVal))
                {
                    return false; // It was already in the list, it didn't really add it.
                }
                else
                {
                    _synchronizedObjects[Guid.NewGuid().ToString()] = objectVal;
                    return true;  
                }
            }
        }
        /// <summary>
        /// Never overwrites. An existing name returns false and keeps the old value. Blank or
        /// whitespace names are refused.
        /// </summary>
        public bool SafelyAddItemToInstanceList(string objectName, T objectVal)
        {
            if (string.IsNullOrWhiteSpace(objectName) || EqualityComparer<T>.Default.Equals(objectVal, default(T)))
            {
                _Logger?.Error("An attempt was made to add a null item to the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?", null);

                // If it didn't exist in the list and we tried to add a null, it didn't actually happen.
                return false;
            }

            lock (_threadSynObj)
            {
                if (_synchronizedObjects.ContainsKey(objectName))
                {
                    return false; // It was already in the list, it didn't really add it.
                }
                else
                {
                    _synchronizedObjects[objectName] = objectVal;
                    return true;  
                }
            }
        }
        /// <summary>
        /// Scans every entry. If a value was stored under several names through the named overload,
        /// only the last match found is removed per call.
        /// </summary>
        public bool SafelyRemoveItemFromInstanceList(T objectVal)
        {
            if (EqualityComparer<T>.Default.Equals(objectVal, default(T)))
            {
                _Logger?.Error("An attempt was made to remove a null object from the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?", null);

                // We don't have a null thing in here and we tried to remove a null thing.  It is as if nothing happened.
                return false;
            }

            lock (_threadSynObj)
            {
                string key = string.Empty;

                foreach (var item in _synchronizedObjects)
                {
                    var check = item.Value;

                    if (check.Equals(objectVal))
                    {
                        key = item.Key;
                    }
                }

                if (!string.IsNullOrWhiteSpace(key))
                {
                    return _synchronizedObjects.Remove(key);
                }
            }

            return false;
        }
        public bool SafelyRemoveItemFromInstanceList(string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName))
            {
                _Logger?.Error("An attempt was made to remove a null object from the instances list.  This may lead to reports of 'it must already be in there but wasn't found'.  Are we out of memory?", null);

                // We don't have a null thing in here and we tried to remove a null thing.  It is as if nothing happened.
                return false;
            }
            lock (_threadSynObj)
            {
                return _synchronizedObjects.Remove(objectName);
            }
        }
    }
}
