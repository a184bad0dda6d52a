namespace Entities.Common
{
    /// <summary>The outcome of an operation: whether it worked, its data, and the error when it did not.</summary>
    public class OperationResult<T>
    {
        public T Data { get; set; }
        public bool Result { get; set; }
        public ErrorCodes ErrorCodes { get; set; }
    }
}
