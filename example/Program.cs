/*
 * Copies the file named by the first argument into the file named by the second through shell file
 * streams, printing the source's name, size and last-write time from Stat before the copy and the
 * read and written byte counts after it. Main returns 0 on success and 1 on a wrong argument count
 * or any COMException, and the finally block releases whichever streams were opened.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Dia;

static class Program
{
    const uint Read = 0, Write = 1, Create = 0x1000;

    [DllImport("shlwapi", CharSet = CharSet.Unicode)]
    static extern int SHCreateStreamOnFileW(string pszFile, uint grfMode, out IStream ppstm);

    static IStream Open(string path, uint mode)
    {
        // A failing HRESULT becomes a COMException for Main's catch, so a stream is only returned
        // on success.
        Marshal.ThrowExceptionForHR(SHCreateStreamOnFileW(path, mode, out IStream stream));
        return stream;
    }

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example.exe SOURCE TARGET");
            return 1;
        }
        IStream source = null, target = null;
        try
        {
            source = Open(args[0], Read);
            target = Open(args[1], Create | Write);
            source.Stat(out tagSTATSTG stat, 0);
            // FILETIME comes as two 32-bit halves: the high half is shifted into the top bits and
            // the low half ORed below it.
            long mtime = (long)stat.mtime.dwHighDateTime << 32 | stat.mtime.dwLowDateTime;
            Console.WriteLine($"{stat.pwcsName}: {stat.cbSize.QuadPart} bytes, written {DateTime.FromFileTimeUtc(mtime):u}");
            // The fresh source is at offset 0, so passing its full size as the byte limit copies
            // the whole file.
            source.RemoteCopyTo(target, stat.cbSize, out _ULARGE_INTEGER read, out _ULARGE_INTEGER written);
            target.Commit(0);
            Console.WriteLine($"copied: {read.QuadPart} bytes read, {written.QuadPart} bytes written");
            return 0;
        }
        catch (COMException e)
        {
            Console.Error.WriteLine($"error 0x{e.ErrorCode:X8} {e.Message}");
            return 1;
        }
        finally
        {
            if (source != null) Marshal.ReleaseComObject(source);
            if (target != null) Marshal.ReleaseComObject(target);
        }
    }
}
