/*
 * Declares COM interop views of two classic ASP request collections so managed code can read their
 * values. Both interfaces are imported by GUID and expose a default indexer with dispatch id 0,
 * whose argument and result are marshaled as VARIANTs. IStringList also exposes a Count. WebUtils
 * casts entries of the Request collections to these types and then indexes them.
 */
namespace ASPTypeLibrary {
    
    
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(16))), System.Runtime.InteropServices.GuidAttribute("71EAF260-0CE0-11D0-A53E-00A0C90C2091")]
    public interface IReadCookie : System.Collections.IEnumerable {
        
        /// <summary>
        /// The optional Var argument lets callers pass System.Reflection.Missing.Value instead of a
        /// key. WebUtils.GetCookieVariable does this to read the cookie's value as a whole.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        object this[
            [System.Runtime.InteropServices.InAttribute(), System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Var] {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
    
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(272))), System.Runtime.InteropServices.GuidAttribute("D97A6DA0-A85D-11CF-83AE-00A0C90C2BD8")]
    public interface IStringList : System.Collections.IEnumerable {
        
        /// <summary>
        /// WebUtils reads index 1 only after checking that Count is greater than 0, so entries are
        /// addressed starting at 1.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        object this[
            [System.Runtime.InteropServices.InAttribute(), System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object i] {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
        
        /// <summary>
        /// WebUtils checks this number of values before it reads the first entry.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
        int Count {
            [System.Runtime.InteropServices.DispIdAttribute(1610743809)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }
}
