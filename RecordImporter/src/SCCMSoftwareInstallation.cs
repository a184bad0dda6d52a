/*
 * Declares an empty class with only a parameterless constructor and no state.
 */
namespace RecordImporter
{
    public class SCCMSoftwareInstallation
    {
        public SCCMSoftwareInstallation()
        {
        }
    }
}
