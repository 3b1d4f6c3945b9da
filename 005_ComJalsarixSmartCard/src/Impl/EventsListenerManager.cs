/*
 * Keeps listeners grouped under a Type key, added and removed per type.
 */
using System;
using System.Collections.Generic;

namespace Com.Jalsarix.SmartCard.Impl
{
    internal interface EventsListenerManager
    {
        void AddListener<T>(Type t, T l);

        void RemoveListener<T>(Type t, T l);

        List<object> GetListeners(Type t);
    }
}
