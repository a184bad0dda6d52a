namespace Entities.Common
{
    public static class HelpersTools
    {
        public static ErrorCodes GetErrorCode(ErrorId id, string message)
        {
            return new ErrorCodes { Id = id, Message = message };
        }
    }
}
