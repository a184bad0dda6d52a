// Stand-in for the Request object that IIS hands a classic ASP page: its collections built from plain dictionaries.
using System;
using System.Collections;
using System.Collections.Generic;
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

    /// <summary>The values of one name, indexed from 1.</summary>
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

    /// <summary>A cookie.</summary>
    internal class ReadCookie : IReadCookie
    {
        private readonly string m_sValue;

        public ReadCookie(string sValue)
        {
            m_sValue = sValue;
        }

        /// <summary>The whole cookie: the callers leave out the sub-key (Missing).</summary>
        public object this[object Var]
        {
            get { return m_sValue; }
        }

        public IEnumerator GetEnumerator()
        {
            return new[] { m_sValue }.GetEnumerator();
        }
    }
}
