using System.Collections.Generic;
using MqUtilsNET;

namespace Entities.Common
{
    /// <summary>
    /// The outcome of an operation: whether it worked and the errors when it did not. As text it is its JSON, which is
    /// what a web action that returns it sends.
    /// </summary>
    public class OperationResult
    {
        public bool Result { get; set; }
        public IEnumerable<ErrorCode> ErrorCodes { get; set; }

        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }

    /// <summary>An outcome with its data.</summary>
    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }
}
