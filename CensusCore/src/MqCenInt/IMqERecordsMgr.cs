/*
 * Imports a COM interface with a single Copy method, which takes a source record id and an
 * optional information string and returns an int. The attributes fix its dispatch id and marshal
 * the string as a BSTR.
 */
namespace MqCenInt {
    
    
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(16))), System.Runtime.InteropServices.GuidAttribute("5531851A-93A0-488D-AC8F-B2C96C388472")]
    public interface IMqERecordsMgr {
        
        /// <summary>
        /// Omitting strRecordInformation passes an empty string.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1745027078)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int Copy([System.Runtime.InteropServices.In()] int lngCopyFromID, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strRecordInformation = "");
    }
}
