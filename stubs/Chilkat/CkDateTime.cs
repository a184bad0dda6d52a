// Stands in for the Chilkat mail library's CkDateTime (hands on to MailKit): a point in time.
using System;

namespace Chilkat
{
    /// <summary>A point in time, as an email's Date header gave it.</summary>
    public class CkDateTime
    {
        private readonly DateTimeOffset _value;

        internal CkDateTime(DateTimeOffset value)
        {
            _value = value;
        }

        /// <summary>The time as local time (Kind Local) when <paramref name="bLocal"/> is true, else as UTC (Kind Utc).</summary>
        public DateTime GetAsDateTime(bool bLocal)
        {
            return bLocal ? _value.LocalDateTime : _value.UtcDateTime;
        }
    }
}
