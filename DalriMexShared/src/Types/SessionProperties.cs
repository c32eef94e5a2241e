using System;
using System.Collections.Generic;

namespace DalriMex.Shared.Types
{
    /// <summary>
    /// The objects that travel with one logon through the plugins, one per type.
    /// </summary>
    public class SessionProperties
    {
        private readonly Dictionary<Type, object> m_tracked = new Dictionary<Type, object>();

        public T GetTrackedSingle<T>()
        {
            lock (m_tracked)
            {
                return m_tracked.TryGetValue(typeof(T), out object value) ? (T)value : default(T);
            }
        }

        public void AddTrackedSingle<T>(T value)
        {
            lock (m_tracked)
            {
                m_tracked[typeof(T)] = value;
            }
        }
    }
}
