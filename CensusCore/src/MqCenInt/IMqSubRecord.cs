/*
 * Imports a COM interface with a single Copy method. It also declares cenTableTypeID, the enum
 * that IMqSecurityMgr.GetAvailableObjectsWhere takes as its table type.
 */
namespace MqCenInt {
    using System.Runtime.InteropServices;
    
    
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(16))), System.Runtime.InteropServices.GuidAttribute("89DDA472-3DF5-4AE6-BC4E-D76201D8E81C")]
    public interface IMqSubRecord {
        
        /// <summary>
        /// Takes the new base record id and the base sub-record id and returns an int.
        /// arrFieldsToSkip is optional and marshaled as a VARIANT, so an array can be passed or the
        /// argument left out.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1745027075)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int Copy([System.Runtime.InteropServices.In()] int lngNewBaseRecordID, [System.Runtime.InteropServices.In()] int lngBaseSubRecordID, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object arrFieldsToSkip);
    }

    /// <summary>
    /// The values are explicit and not contiguous: 2 to 14 in steps of two, then 15, then 17 to 22.
    /// The native side receives the raw number, so the values must not be renumbered.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FDual|TypeLibTypeFlags.FHidden|TypeLibTypeFlags.FDispatchable), 
    Guid("71B6A37D-ECC8-410E-B9CD-4EBB6A8518B9")]
    public enum cenTableTypeID
    {
        cenTableTypeID_Layout = 2,
        cenTableTypeID_Sort = 4,
        cenTableTypeID_Query = 6,
        cenTableTypeID_ReportSummary = 8,
        cenTableTypeID_ReportListing = 10,
        cenTableTypeID_ReportTime = 12,
        cenTableTypeID_ReportPage = 14,
        cenTableTypeID_Condition = 15,
        cenTableTypeID_Notification = 17,
        cenTableTypeID_Field = 18,
        cenTableTypeID_DataView = 19,
        cenTableTypeID_UsrQry = 20,
        cenTableTypeID_SysQry = 21,
        cenTableTypeID_Widget = 22,
    }
}
