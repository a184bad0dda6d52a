/*
 * Kinds of failure that an ErrorCode carries.
 */
namespace Entities.Common
{
    public enum ErrorId
    {
        CensusSessionFailure,
        ProjectManager,
        Json,
        DtsRecord
    }
}
