/*
 * Enumerations shared by CensusCore for query styles, attachment sources and a project template.
 */
using System;
using System.Runtime.InteropServices;

namespace CensusCore.Common
{
    public enum QueryStyle
    {
        /// <summary>
        /// Members without explicit values number from 0 in declared order, so reordering them
        /// changes their numbers.
        /// </summary>
        FlatData,
        FieldCount,
        Total
    }

    [Guid("7DE0139C-5C44-492E-8AA9-7842CCC5C605")]
    public enum AttachmentSource
    {
        Linked,
        Uploaded,
        Alfresco,
        Sharepoint
    }

    public enum ProjTemplate
    {
        Users = 8
    }
}
