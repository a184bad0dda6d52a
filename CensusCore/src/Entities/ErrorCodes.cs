using System.Collections.Generic;
using Entities.Common;

namespace Entities
{
    /// <summary>What went wrong in an operation: which kind of failure, and a text for people.</summary>
    public class ErrorCode
    {
        public ErrorId ErrorId { get; set; }
        public string ErrorMessage { get; set; }

        public override string ToString()
        {
            return ErrorId + ": " + ErrorMessage;
        }
    }

    /// <summary>The errors of an operation; as text, one per line.</summary>
    public class ErrorCodes : List<ErrorCode>
    {
        public override string ToString()
        {
            return string.Join("\n", this);
        }
    }
}
