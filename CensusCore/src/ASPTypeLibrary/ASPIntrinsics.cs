// Stand-in for the Request, Response and Session interfaces of IIS's ASP type library (asp.tlb), with its request dictionary.
namespace ASPTypeLibrary
{
    /// <summary>
    /// COM import of the ASP request collections (ServerVariables, QueryString, Cookies). The value
    /// it gives is an IStringList, or an IReadCookie for cookies.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4160))), System.Runtime.InteropServices.GuidAttribute("1E9F7615-E558-42D7-935D-86A513273CB5")]
    public interface IRequestDictionary
    {
        /// <summary>
        /// The default member, dispatch id 0: the entry of the given key.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        object this[
            [System.Runtime.InteropServices.InAttribute(), System.Runtime.InteropServices.OptionalAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)] object Var]
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
        }
    }

    /// <summary>
    /// COM import of the ASP Request object.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4160))), System.Runtime.InteropServices.GuidAttribute("34750DD9-ADFB-41D2-8DEA-25D7DB4B2B67")]
    public interface Request
    {
        [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
        IRequestDictionary QueryString
        {
            [System.Runtime.InteropServices.DispIdAttribute(1610743810)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
        IRequestDictionary Cookies
        {
            [System.Runtime.InteropServices.DispIdAttribute(1610743812)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }

        [System.Runtime.InteropServices.DispIdAttribute(1610743813)]
        IRequestDictionary ServerVariables
        {
            [System.Runtime.InteropServices.DispIdAttribute(1610743813)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// COM import of the ASP Response object.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4160))), System.Runtime.InteropServices.GuidAttribute("2C0C859A-4574-43B4-B8DA-646E2463686E")]
    public interface Response
    {
        /// <summary>
        /// Sends the browser to the given address.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610743822)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Redirect([System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrURL);
    }

    /// <summary>
    /// COM import of the ASP Session object.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute(), System.Runtime.InteropServices.TypeLibTypeAttribute(((short)(4160))), System.Runtime.InteropServices.GuidAttribute("246D278A-1D6F-468C-896D-1FC63C0A151F")]
    public interface Session
    {
        /// <summary>
        /// The default member, dispatch id 0: the session value of the given name; null when none
        /// was stored.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(0)]
        object this[
            [System.Runtime.InteropServices.InAttribute()][System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string bstrValue]
        {
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            get;
            [param: System.Runtime.InteropServices.InAttribute()]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Struct)]
            [System.Runtime.InteropServices.DispIdAttribute(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            set;
        }
    }
}
