// Stands in for Chilkat's HttpRequest: the parameters of a request, as URL-encoded text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chilkat
{
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> m_lstParams = new List<KeyValuePair<string, string>>();

        public void AddParam(string name, string value)
        {
            m_lstParams.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>The parameters as "name=value&amp;name=value", names and values percent-encoded.</summary>
        public string GetUrlEncodedParams()
        {
            return string.Join("&", m_lstParams.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
        }
    }
}
