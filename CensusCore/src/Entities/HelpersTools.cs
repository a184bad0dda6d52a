/*
 * Builds ErrorCodes lists from one error kind and either one message or many.
 */
using System.Collections.Generic;
using System.Linq;

namespace Entities.Common
{
    public static class HelpersTools
    {
        public static ErrorCodes GetErrorCode(ErrorId id, string message)
        {
            return new ErrorCodes { new ErrorCode { ErrorId = id, ErrorMessage = message } };
        }

        /// <summary>One error of the kind for each message.</summary>
        public static ErrorCodes GetErrorCode(ErrorId id, IEnumerable<string> messages)
        {
            var oCodes = new ErrorCodes();
            // Each message becomes one entry of the same kind, in order; an empty sequence gives
            // an empty list.
            oCodes.AddRange(messages.Select(m => new ErrorCode { ErrorId = id, ErrorMessage = m }));
            return oCodes;
        }
    }
}
