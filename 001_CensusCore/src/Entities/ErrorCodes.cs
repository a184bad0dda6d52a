using Entities.Common;

namespace Entities
{
    /// <summary>What went wrong in an operation: which kind of failure, and a text for people.</summary>
    public class ErrorCodes
    {
        public ErrorId Id { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return Id + ": " + Message;
        }
    }
}
