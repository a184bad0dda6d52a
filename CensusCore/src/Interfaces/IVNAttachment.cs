/*
 * Declares a COM-visible contract for one attachment: its id, name, URL, source kind and added
 * date, with InitCOM filling it from a CMqFieldCollection.
 */
using System;
using System.Runtime.InteropServices;
using MqDBTools404;

namespace CensusCore.Interfaces
{
    [Guid("D8DAA307-15BC-488E-A6DC-2A09954EC0E2")]
    public interface IVNAttachment
    {
        int ID { get; set; }
        string Name { get; set; }
        string URL { get; set; }
        Common.AttachmentSource Source { get; set; }
        DateTime AddedDate { get; set; } 

        void InitCOM(CMqFieldCollection oFlds);
    }
}
