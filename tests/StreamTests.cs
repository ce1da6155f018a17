/*
 * Tests shell file streams through the IStream and ISequentialStream interop interfaces. The
 * constructor creates a randomly named temp directory and Dispose deletes it recursively, and
 * xUnit builds a new instance for each test, so each test works in its own folder. The helpers
 * write fixture files, open streams that throw on a failing HRESULT, seek and return the new
 * position, and wrap a ulong in _ULARGE_INTEGER. The tests cover reads and writes, seeking and
 * resizing, copying, Stat, cloning, and the HRESULTs of failing calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Dia;
using Xunit;

public class StreamTests : IDisposable
{
    const uint Read = 0, Write = 1, ReadWrite = 2, Create = 0x1000;

    [DllImport("shlwapi", CharSet = CharSet.Unicode)]
    static extern int SHCreateStreamOnFileW(string pszFile, uint grfMode, out IStream ppstm);

    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public StreamTests() => Directory.CreateDirectory(dir);

    public void Dispose() => Directory.Delete(dir, true);

    string FileWith(string name, byte[] bytes)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static IStream Open(string path, uint mode)
    {
        Marshal.ThrowExceptionForHR(SHCreateStreamOnFileW(path, mode, out IStream stream));
        return stream;
    }

    /// <summary>
    /// The tests use origin 0 as the start, 1 as the current position and 2 as the end.
    /// </summary>
    static ulong Seek(IStream stream, long move, uint origin)
    {
        stream.RemoteSeek(new _LARGE_INTEGER { QuadPart = move }, origin, out _ULARGE_INTEGER position);
        return position.QuadPart;
    }

    static _ULARGE_INTEGER U(ulong value) => new _ULARGE_INTEGER { QuadPart = value };

    [Fact]
    public void WritesAndReadsThroughBothInterfaces()
    {
        string path = Path.Combine(dir, "rw");
        IStream stream = Open(path, ReadWrite | Create);
        // The cast queries the same object, so both interfaces share one position: writing 3 bytes
        // and then 2 leaves 5 in the file.
        var sequential = (ISequentialStream)stream;
        byte[] abc = { 1, 2, 3 }, de = { 4, 5 }, buf = new byte[10];

        stream.RemoteWrite(ref abc[0], 3, out uint written);
        Assert.Equal(3u, written);
        sequential.RemoteWrite(ref de[0], 2, out written);
        Assert.Equal(2u, written);
        Seek(stream, 0, 0);
        stream.RemoteRead(out buf[0], 2, out uint read);
        Assert.Equal(2u, read);
        // The read starts at offset 2 of a 5-byte file, so only 3 of the 8 requested bytes arrive
        // and the tail of buf stays zero.
        sequential.RemoteRead(out buf[2], 8, out read);
        Assert.Equal(3u, read);

        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0, 0, 0, 0, 0 }, buf);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, File.ReadAllBytes(path));
    }

    [Fact]
    public void SeeksFromEachOriginAndSetsSize()
    {
        string path = FileWith("seek", new byte[10]);
        IStream stream = Open(path, ReadWrite);

        Assert.Equal(4ul, Seek(stream, 4, 0));
        Assert.Equal(3ul, Seek(stream, -1, 1));
        // On the 10-byte file, moving 2 back from the end gives 8.
        Assert.Equal(8ul, Seek(stream, -2, 2));
        stream.SetSize(U(5));
        Assert.Equal(5, new FileInfo(path).Length);
        // Growing the stream to 12 bytes is checked by seeking 0 from the end.
        stream.SetSize(U(12));
        Assert.Equal(12ul, Seek(stream, 0, 2));
    }

    [Fact]
    public void CopiesAtMostCbBytesFromThePosition()
    {
        IStream source = Open(FileWith("source", new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }), Read);
        string targetPath = Path.Combine(dir, "target");
        IStream target = Open(targetPath, Write | Create);

        Seek(source, 2, 0);
        // The copy starts at offset 2 and stops after 5 bytes, so the target gets bytes 2 to 6 and
        // the source is left at 7.
        source.RemoteCopyTo(target, U(5), out _ULARGE_INTEGER read, out _ULARGE_INTEGER written);

        Assert.Equal(5ul, read.QuadPart);
        Assert.Equal(5ul, written.QuadPart);
        Assert.Equal(7ul, Seek(source, 0, 1));
        Marshal.ReleaseComObject(source);
        Marshal.ReleaseComObject(target);
        Assert.Equal(new byte[] { 2, 3, 4, 5, 6 }, File.ReadAllBytes(targetPath));
    }

    [Fact]
    public void StatDescribesTheFile()
    {
        string path = FileWith("stat", new byte[7]);
        IStream stream = Open(path, Read);

        stream.Stat(out tagSTATSTG stat, 0);
        Assert.Equal(path, stat.pwcsName);
        Assert.Equal(2u, stat.type);
        Assert.Equal(7ul, stat.cbSize.QuadPart);
        // The same two-half FILETIME assembly as the example program.
        long mtime = (long)stat.mtime.dwHighDateTime << 32 | stat.mtime.dwLowDateTime;
        Assert.Equal(File.GetLastWriteTimeUtc(path), DateTime.FromFileTimeUtc(mtime));
        Assert.Equal(Read, stat.grfMode);
        Assert.Equal(3u, stat.grfLocksSupported);

        // With flag 1, Stat leaves pwcsName null.
        stream.Stat(out stat, 1);
        Assert.Null(stat.pwcsName);
    }

    [Fact]
    public void CloneMovesOnItsOwnAndIsReleasedAlone()
    {
        IStream stream = Open(FileWith("clone", new byte[] { 10, 11, 12, 13 }), Read);
        byte[] buf = new byte[1];
        Seek(stream, 1, 0);

        // The clone starts at the original's offset 1 but moves on its own: reading and seeking it
        // to 3 leave the original at 1, where it still reads 11.
        stream.Clone(out IStream clone);
        clone.RemoteRead(out buf[0], 1, out _);
        Assert.Equal(11, buf[0]);
        Seek(clone, 3, 0);
        Marshal.ReleaseComObject(clone);

        stream.RemoteRead(out buf[0], 1, out _);
        Assert.Equal(11, buf[0]);
    }

    /// <summary>
    /// HRESULTs above 0x7FFFFFFF don't fit an int, so the cast is unchecked before comparing with
    /// the thrown COMException's ErrorCode.
    /// </summary>
    static void Fails(uint hresult, Action call) =>
        Assert.Equal(unchecked((int)hresult), Assert.Throws<COMException>(call).ErrorCode);

    [Fact]
    public void CommitsRevertsLocksAndThrowsFailingHResults()
    {
        IStream stream = Open(FileWith("lock", new byte[4]), ReadWrite);
        stream.Commit(0);
        stream.Revert();
        stream.LockRegion(U(0), U(4), 1);
        stream.UnlockRegion(U(0), U(4), 1);
        stream.LockRegion(U(0), U(4), 2);
        // While the whole range holds a type 2 lock, asking for a type 4 lock fails, as does
        // seeking to before the start.
        Fails(0x80030001, () => stream.LockRegion(U(0), U(1), 4));
        Fails(0x80030001, () => Seek(stream, -1, 0));

        byte[] buf = new byte[1];
        IStream readOnly = Open(FileWith("read-only", buf), Read);
        Fails(0x80030005, () => readOnly.RemoteWrite(ref buf[0], 1, out _));
        // The raw import returns the HRESULT instead of throwing, so opening a missing file is
        // checked by its return value.
        Assert.Equal(unchecked((int)0x80030002), SHCreateStreamOnFileW(Path.Combine(dir, "missing"), Read, out _));
    }
}
