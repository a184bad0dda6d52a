/*
 * Imports a COM security-manager interface whose calls are carried out by the native
 * implementation through fixed dispatch ids. Initialize takes a required application object and
 * two optional arguments. GetAvailableObjectsWhere builds and returns a string from feature ids
 * and a table type. It also writes table names back through by-reference parameters.
 */
namespace MqCenInt {
    
    
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(16))), System.Runtime.InteropServices.GuidAttribute("A4D99E65-F438-4A91-9BF4-B36411E0A1D3")]
    public interface IMqSecurityMgr {
        
        /// <summary>
        /// oCenApp is required and marshaled as IDispatch. oObject, also IDispatch, and oVariant, a
        /// VARIANT, carry OptionalAttribute, so C# callers may leave them out and the marshaler
        /// passes missing values.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809344)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Initialize([System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object oCenApp, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object oObject, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object oVariant);
        
        /// <summary>
        /// The result comes back as a BSTR. strObjectTableAlias, strObjectTableName and
        /// strSecurityTableName are ref and marked In and Out, so the native side can read them and
        /// overwrite them. Each of the three defaults to an empty string when omitted.
        /// strObjectTableJoinField is input only and defaults to "nID". The table type must be one
        /// of the cenTableTypeID values declared in IMqSubRecord.cs, and blnUseDSDerivedTableName
        /// is passed through as a plain bool.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809345)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string GetAvailableObjectsWhere([System.Runtime.InteropServices.In()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strFeatureIDs, [System.Runtime.InteropServices.In()] cenTableTypeID lngObjectTableTypeID, [System.Runtime.InteropServices.In()] bool blnUseDSDerivedTableName, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.Out()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.DefaultParameterValueAttribute("")][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string strObjectTableAlias, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.Out()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.DefaultParameterValueAttribute("")][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string strObjectTableName, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.DefaultParameterValueAttribute("nID")][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string strObjectTableJoinField, [System.Runtime.InteropServices.In()][System.Runtime.InteropServices.Out()][System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.DefaultParameterValueAttribute("")][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string strSecurityTableName);
    }
}
