/*
 * Keeps the attachment's field collection in a private field.
 */
namespace CensusCore
{
    public partial class Attachment
    {
        private VNDBUtils.VNFieldCollection m_oFlds;
    }
}
