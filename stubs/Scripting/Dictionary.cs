// Stand-in for the Microsoft Scripting Runtime (scrrun.dll) Dictionary: keys by value, kept in insertion order.
using System;
using System.Collections.Generic;

namespace Scripting
{
    public class Dictionary
    {
        private List<object> m_lstKeys = new List<object>();
        private List<object> m_lstItems = new List<object>();
        private Dictionary<object, int> m_dctIndex = new Dictionary<object, int>();

        public int Count
        {
            get { return m_lstKeys.Count; }
        }

        public void Add(ref object Key, ref object Item)
        {
            if (m_dctIndex.ContainsKey(Key))
                throw new ArgumentException("This key is already associated with an element of this collection.");
            m_dctIndex.Add(Key, m_lstKeys.Count);
            m_lstKeys.Add(Key);
            m_lstItems.Add(Item);
        }

        public bool Exists(ref object Key)
        {
            return m_dctIndex.ContainsKey(Key);
        }

        public object Items()
        {
            return m_lstItems.ToArray();
        }

        public object Keys()
        {
            return m_lstKeys.ToArray();
        }
    }
}
