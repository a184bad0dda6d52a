// Stands in for the Chilkat mail library's MessageSet (hands on to MailKit): the message ids a search returned.
using System.Collections.Generic;

namespace Chilkat
{
    /// <summary>The ids (UIDs, or sequence numbers) a search returned, in the server's order.</summary>
    public class MessageSet
    {
        private readonly List<uint> _ids;

        internal MessageSet(IEnumerable<uint> ids)
        {
            _ids = new List<uint>(ids);
        }

        /// <summary>How many ids the set holds.</summary>
        public int Count => _ids.Count;

        /// <summary>The id at <paramref name="index"/> (0-based); 0, which is never a valid id, when out of range.</summary>
        public uint GetId(int index)
        {
            return index >= 0 && index < _ids.Count ? _ids[index] : 0;
        }
    }
}
