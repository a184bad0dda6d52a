// Stand-in for the Session object that IIS hands a classic ASP page: named values kept for the session.
using System;
using System.Collections.Generic;
using ASPTypeLibrary;

namespace ASP
{
    public class AspSession : Session
    {
        private readonly Dictionary<string, object> m_dctValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names are not case-sensitive, as in ASP; a name never stored gives null.</summary>
        public object this[string bstrValue]
        {
            get
            {
                object oValue;
                m_dctValues.TryGetValue(bstrValue, out oValue);
                return oValue;
            }
            set
            {
                m_dctValues[bstrValue] = value;
            }
        }
    }
}
