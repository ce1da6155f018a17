/*
 * Declares COM interop views of the standard sequential-stream and full-stream interfaces,
 * together with the value structs their methods pass. IStream extends ISequentialStream, and seek,
 * size, copy and lock calls take 64-bit offsets and counts wrapped in _LARGE_INTEGER or
 * _ULARGE_INTEGER. Stat fills a tagSTATSTG whose times are _FILETIME pairs of low and high 32-bit
 * halves. Every method returns void without PreserveSig, so a failing HRESULT from the native
 * object reaches managed callers as an exception rather than a return code.
 */
namespace Microsoft.Dia
{
    /// <summary>
    /// InterfaceIsIUnknown means the runtime binds calls by vtable slot, so members must stay in
    /// declaration order; the Guid is the standard sequential-stream interface ID.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface ISequentialStream
    {
        
        /// <summary>
        /// pv is a byte passed by reference, so the native side receives a pointer to it; cb is the
        /// byte count requested and pcbRead the count actually read.
        /// </summary>
        void RemoteRead(
                        [System.Runtime.InteropServices.Out()] out byte pv, 
                        [System.Runtime.InteropServices.In()] uint cb, 
                        [System.Runtime.InteropServices.Out()] out uint pcbRead);

        /// <summary>
        /// pcbWritten reports how many of the cb bytes starting at pv were accepted.
        /// </summary>
        void RemoteWrite(
                        [System.Runtime.InteropServices.In()] ref byte pv, 
                        [System.Runtime.InteropServices.In()] uint cb, 
                        [System.Runtime.InteropServices.Out()] out uint pcbWritten);
    }

    /// <summary>
    /// The Guid is the standard stream interface ID; TypeIdentifier marks this as an embeddable
    /// type matched to equivalent definitions by identity.
    /// </summary>
    [System.Runtime.InteropServices.ComImport()]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.Guid("0000000C-0000-0000-C000-000000000046")]
    [System.Runtime.InteropServices.TypeIdentifier()]
    public interface IStream : Microsoft.Dia.ISequentialStream
    {

        #region ISequentialStream
        
        /// <summary>
        /// The inherited members are declared again with new because an imported COM interface does
        /// not reserve vtable slots for its base; dropping them would shift every later call onto
        /// the wrong native slot.
        /// </summary>
        new void RemoteRead(
                        [System.Runtime.InteropServices.Out()] out byte pv, 
                        [System.Runtime.InteropServices.In()] uint cb, 
                        [System.Runtime.InteropServices.Out()] out uint pcbRead);

        new void RemoteWrite(
                        [System.Runtime.InteropServices.In()] ref byte pv, 
                        [System.Runtime.InteropServices.In()] uint cb, 
                        [System.Runtime.InteropServices.Out()] out uint pcbWritten);
        
        #endregion
        
        /// <summary>
        /// dlibMove is signed so it can move backwards: with origin 1 (current) at position 10, a
        /// move of -4 returns 6 in plibNewPosition.
        /// </summary>
        void RemoteSeek(
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._LARGE_INTEGER dlibMove, 
                        [System.Runtime.InteropServices.In()] uint dwOrigin, 
                        [System.Runtime.InteropServices.Out()] out Microsoft.Dia._ULARGE_INTEGER plibNewPosition);

        void SetSize(
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER libNewSize);

        /// <summary>
        /// Copies up to cb bytes from this stream's position into pstm; pcbRead and pcbWritten can
        /// differ if the target accepts fewer bytes.
        /// </summary>
        void RemoteCopyTo(
                        [System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] Microsoft.Dia.IStream pstm, 
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER cb, 
                        [System.Runtime.InteropServices.Out()] out Microsoft.Dia._ULARGE_INTEGER pcbRead, 
                        [System.Runtime.InteropServices.Out()] out Microsoft.Dia._ULARGE_INTEGER pcbWritten);

        /// <summary>
        /// grfCommitFlags selects how pending changes are committed in a transacted stream.
        /// </summary>
        void Commit(
                        [System.Runtime.InteropServices.In()] uint grfCommitFlags);

        void Revert();

        /// <summary>
        /// An unlock should pass the same offset, length and lock type as the matching lock call.
        /// </summary>
        void LockRegion(
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER libOffset, 
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER cb, 
                        [System.Runtime.InteropServices.In()] uint dwLockType);

        void UnlockRegion(
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER libOffset, 
                        [System.Runtime.InteropServices.In()] Microsoft.Dia._ULARGE_INTEGER cb, 
                        [System.Runtime.InteropServices.In()] uint dwLockType);

        /// <summary>
        /// grfStatFlag can ask that the name be omitted; when a name is returned, it is marshalled
        /// into pwcsName as a Unicode string.
        /// </summary>
        void Stat(
                        [System.Runtime.InteropServices.Out()] out Microsoft.Dia.tagSTATSTG pstatstg, 
                        [System.Runtime.InteropServices.In()] uint grfStatFlag);

        /// <summary>
        /// The clone gets its own seek pointer over the same underlying bytes.
        /// </summary>
        void Clone(
                        [System.Runtime.InteropServices.Out()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Interface)] out Microsoft.Dia.IStream ppstm);
    }

    /// Structure _FILETIME
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    [System.Runtime.InteropServices.TypeIdentifier("106173A0-0173-4E5C-84E7-E915422BE997", "Microsoft.Dia._FILETIME")]
    public struct _FILETIME
    {
        
        #region Fields
        /// unsigned int dwLowDateTime
        public uint dwLowDateTime;
        
        /// unsigned int dwHighDateTime
        public uint dwHighDateTime;
        #endregion
    }

    /// Structure _LARGE_INTEGER
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
    [System.Runtime.InteropServices.TypeIdentifier("106173A0-0173-4E5C-84E7-E915422BE997", "Microsoft.Dia._LARGE_INTEGER")]
    public struct _LARGE_INTEGER
    {
        
        #region Fields
        /// __int64 QuadPart
        public long QuadPart;
        #endregion
    }

    /// Structure _ULARGE_INTEGER
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
    [System.Runtime.InteropServices.TypeIdentifier("106173A0-0173-4E5C-84E7-E915422BE997", "Microsoft.Dia._ULARGE_INTEGER")]
    public struct _ULARGE_INTEGER
    {
        
        #region Fields
        /// unsigned __int64 QuadPart
        public ulong QuadPart;
        #endregion
    }

    /// Structure tagSTATSTG
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=8)]
    [System.Runtime.InteropServices.TypeIdentifier("106173A0-0173-4E5C-84E7-E915422BE997", "Microsoft.Dia.tagSTATSTG")]
    public struct tagSTATSTG
    {
        
        #region Fields
        /// WCHAR* -> wchar_t*
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pwcsName;
        
        /// unsigned int
        public uint type;
        
        /// _ULARGE_INTEGER
        public Microsoft.Dia._ULARGE_INTEGER cbSize;
        
        /// _FILETIME
        public Microsoft.Dia._FILETIME mtime;
        
        /// _FILETIME
        public Microsoft.Dia._FILETIME ctime;
        
        /// _FILETIME
        public Microsoft.Dia._FILETIME atime;
        
        /// unsigned int
        public uint grfMode;
        
        /// unsigned int
        public uint grfLocksSupported;
        
        /// CLSID->_GUID
        public System.Guid clsid;
        
        /// unsigned int
        public uint grfStateBits;
        
        /// unsigned int
        public uint reserved;
        #endregion
    }
}
