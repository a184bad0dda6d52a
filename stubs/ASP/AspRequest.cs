// Stand-in for the Request object that IIS hands a classic ASP page: its collections built from plain dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ASPTypeLibrary;

namespace ASP
{
    /// <summary>
    /// A request whose server variables, query string and cookies are given by name. Names are not
    /// case-sensitive, as in ASP.
    /// </summary>
    public class AspRequest : Request
    {
        public AspRequest(IDictionary<string, string> serverVariables = null, IDictionary<string, string> queryString = null, IDictionary<string, string> cookies = null)
        {
            // An absent server variable or query key gives an empty list, whose [1] throws; an absent cookie is empty.
            ServerVariables = new RequestDictionary(serverVariables, s => new StringList(s));
            QueryString = new RequestDictionary(queryString, s => new StringList(s));
            Cookies = new RequestDictionary(cookies, s => new ReadCookie(s ?? ""));
        }

        public IRequestDictionary ServerVariables { get; }

        public IRequestDictionary QueryString { get; }

        public IRequestDictionary Cookies { get; }
    }

    internal class RequestDictionary : IRequestDictionary
    {
        private readonly Dictionary<string, string> m_dctValues;
        private readonly Func<string, object> m_fnEntry;

        public RequestDictionary(IDictionary<string, string> values, Func<string, object> entry)
        {
            m_dctValues = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            m_fnEntry = entry;
        }

        public object this[object Var]
        {
            get
            {
                string sValue;
                m_dctValues.TryGetValue(Convert.ToString(Var), out sValue);
                return m_fnEntry(sValue);
            }
        }
    }

    /// <summary>The values of one name, indexed from 1; without an index, all of them joined by ", ".</summary>
    internal class StringList : IStringList
    {
        private readonly List<string> m_lstValues = new List<string>();

        public StringList(string sValue)
        {
            if (sValue != null)
            {
                m_lstValues.Add(sValue);
            }
        }

        public object this[object i]
        {
            get
            {
                if (i == null || i is Missing)
                {
                    return string.Join(", ", m_lstValues);
                }
                int iIndex = Convert.ToInt32(i);
                if (iIndex < 1 || iIndex > m_lstValues.Count)
                {
                    throw new IndexOutOfRangeException("Request object: index " + iIndex + " is out of range (Count " + m_lstValues.Count + ").");
                }
                return m_lstValues[iIndex - 1];
            }
        }

        public int Count
        {
            get { return m_lstValues.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstValues.GetEnumerator();
        }
    }

    /// <summary>A cookie: without a key, its whole value; with one, that sub-key of a "key=value&amp;..." value.</summary>
    internal class ReadCookie : IReadCookie
    {
        private readonly string m_sValue;

        public ReadCookie(string sValue)
        {
            m_sValue = sValue;
        }

        public object this[object Var]
        {
            get
            {
                if (Var == null || Var is Missing)
                {
                    return m_sValue;
                }
                string sKey = Convert.ToString(Var);
                string sPair = SubKeys().FirstOrDefault(p => string.Equals(p.Substring(0, p.IndexOf('=')), sKey, StringComparison.OrdinalIgnoreCase));
                return sPair == null ? "" : sPair.Substring(sPair.IndexOf('=') + 1);
            }
        }

        /// <summary>Enumerates the sub-key names.</summary>
        public IEnumerator GetEnumerator()
        {
            return SubKeys().Select(p => p.Substring(0, p.IndexOf('='))).GetEnumerator();
        }

        private IEnumerable<string> SubKeys()
        {
            return m_sValue.Split('&').Where(p => p.IndexOf('=') > 0);
        }
    }
}
