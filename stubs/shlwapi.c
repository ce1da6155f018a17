/* Stand-in for Windows' shlwapi.dll file streams: SHCreateStreamOnFileW hands a program a native
 * COM IStream over a file, here on POSIX calls, so the declarations in src/Microsoft.Dia.cs can be
 * called under Mono. Built by Directory.Build.targets as libshlwapi.so beside each program. */
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    WCHAR *pwcsName;
    uint32_t type;
    uint64_t cbSize;
    FILETIME mtime, ctime, atime;
    uint32_t grfMode, grfLocksSupported;
    GUID clsid;
    uint32_t grfStateBits, reserved;
} STATSTG;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define STG_E_INVALIDFUNCTION ((HRESULT)0x80030001)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define STG_E_LOCKVIOLATION ((HRESULT)0x80030021)
#define STGM_CREATE 0x1000

typedef struct Stream Stream;
/* The COM object: a pointer to its table of functions, in the order of IUnknown, then
 * ISequentialStream and IStream as src/Microsoft.Dia.cs declares them. */
struct Stream {
    const void *const *vtbl;
    uint32_t refs;
    int fd;
    uint64_t pos;
    uint32_t mode;
    WCHAR *name;
};

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_ISequentialStream = {0x0C733A30, 0x2A1C, 0x11CE, {0xAD, 0xE5, 0x00, 0xAA, 0x00, 0x44, 0x77, 0x3D}};
static const GUID IID_IStream = {0x0000000C, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const void *const vtbl[14];
typedef HRESULT (*WriteFn)(Stream *, const void *, uint32_t, uint32_t *);

static HRESULT from_errno(void)
{
    switch (errno) {
    case ENOENT: return STG_E_FILENOTFOUND;
    case EACCES: case EBADF: return STG_E_ACCESSDENIED;
    default: return E_FAIL;
    }
}

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

static WCHAR *wdup(const WCHAR *s)
{
    size_t size = (wlen(s) + 1) * sizeof(WCHAR);
    return memcpy(malloc(size), s, size);
}

/* UTF-16 to UTF-8 for open(); the caller frees. */
static char *utf8(const WCHAR *s)
{
    size_t in = wlen(s) * 2, out = in * 2 + 1;
    char *path = calloc(out, 1), *p = path, *w = (char *)s;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &w, &in, &p, &out);
    iconv_close(cd);
    return path;
}

static Stream *new_stream(int fd, uint64_t pos, uint32_t mode, const WCHAR *name)
{
    Stream *s = malloc(sizeof *s);
    *s = (Stream){ vtbl, 1, fd, pos, mode, wdup(name) };
    return s;
}

static HRESULT QueryInterface(Stream *s, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, &IID_ISequentialStream, sizeof *iid)
        && memcmp(iid, &IID_IStream, sizeof *iid)) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    s->refs++;
    *out = s;
    return S_OK;
}

static uint32_t AddRef(Stream *s) { return ++s->refs; }

static uint32_t Release(Stream *s)
{
    uint32_t refs = --s->refs;
    if (refs == 0) {
        close(s->fd);
        free(s->name);
        free(s);
    }
    return refs;
}

static HRESULT Read(Stream *s, void *buf, uint32_t cb, uint32_t *read)
{
    ssize_t n = pread(s->fd, buf, cb, s->pos);
    if (n < 0) return from_errno();
    s->pos += n;
    if (read) *read = n;
    return S_OK;
}

static HRESULT Write(Stream *s, const void *buf, uint32_t cb, uint32_t *written)
{
    ssize_t n = pwrite(s->fd, buf, cb, s->pos);
    if (n < 0) return from_errno();
    s->pos += n;
    if (written) *written = n;
    return S_OK;
}

static HRESULT Seek(Stream *s, int64_t move, uint32_t origin, uint64_t *newpos)
{
    struct stat st;
    int64_t base;
    if (origin == 0) base = 0;
    else if (origin == 1) base = s->pos;
    else if (origin == 2) {
        if (fstat(s->fd, &st)) return from_errno();
        base = st.st_size;
    } else return STG_E_INVALIDFUNCTION;
    if (base + move < 0) return STG_E_INVALIDFUNCTION;
    s->pos = base + move;
    if (newpos) *newpos = s->pos;
    return S_OK;
}

static HRESULT SetSize(Stream *s, uint64_t size)
{
    return ftruncate(s->fd, size) ? from_errno() : S_OK;
}

static HRESULT CopyTo(Stream *s, Stream *target, uint64_t cb, uint64_t *read, uint64_t *written)
{
    char buf[65536];
    uint64_t total_read = 0, total_written = 0;
    HRESULT hr = S_OK;
    while (total_read < cb) {
        uint32_t n = 0, w = 0;
        hr = Read(s, buf, cb - total_read < sizeof buf ? cb - total_read : sizeof buf, &n);
        if (hr || n == 0) break;
        total_read += n;
        hr = ((WriteFn)target->vtbl[4])(target, buf, n, &w);
        total_written += w;
        if (hr || w < n) break;
    }
    if (read) *read = total_read;
    if (written) *written = total_written;
    return hr;
}

static HRESULT Commit(Stream *s, uint32_t flags)
{
    return fsync(s->fd) ? from_errno() : S_OK;
}

/* A direct-mode stream has nothing to undo. */
static HRESULT Revert(Stream *s) { return S_OK; }

static HRESULT lock(Stream *s, uint64_t offset, uint64_t cb, uint32_t type, short how)
{
    struct flock fl = { .l_type = how, .l_whence = SEEK_SET, .l_start = offset, .l_len = cb };
    if (type != 1 && type != 2) return STG_E_INVALIDFUNCTION;
    return fcntl(s->fd, F_SETLK, &fl) ? STG_E_LOCKVIOLATION : S_OK;
}

static HRESULT LockRegion(Stream *s, uint64_t offset, uint64_t cb, uint32_t type)
{
    return lock(s, offset, cb, type, F_WRLCK);
}

static HRESULT UnlockRegion(Stream *s, uint64_t offset, uint64_t cb, uint32_t type)
{
    return lock(s, offset, cb, type, F_UNLCK);
}

static FILETIME filetime(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    return (FILETIME){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
}

static HRESULT Stat(Stream *s, STATSTG *out, uint32_t flag)
{
    struct stat st;
    if (fstat(s->fd, &st)) return from_errno();
    *out = (STATSTG){ flag == 1 ? NULL : wdup(s->name), 2, st.st_size, filetime(st.st_mtim),
                      filetime(st.st_ctim), filetime(st.st_atim), s->mode, 3 };
    return S_OK;
}

static HRESULT Clone(Stream *s, Stream **out)
{
    int fd = dup(s->fd);
    if (fd < 0) return from_errno();
    *out = new_stream(fd, s->pos, s->mode, s->name);
    return S_OK;
}

static const void *const vtbl[14] = {
    QueryInterface, AddRef, Release, Read, Write, Seek, SetSize, CopyTo,
    Commit, Revert, LockRegion, UnlockRegion, Stat, Clone,
};

HRESULT SHCreateStreamOnFileW(const WCHAR *pszFile, uint32_t grfMode, Stream **ppstm)
{
    static const int access[] = { O_RDONLY, O_WRONLY, O_RDWR };
    char *path;
    int fd;
    *ppstm = NULL;
    if ((grfMode & 3) == 3) return STG_E_INVALIDFUNCTION;
    path = utf8(pszFile);
    fd = open(path, access[grfMode & 3] | (grfMode & STGM_CREATE ? O_CREAT | O_TRUNC : 0), 0666);
    free(path);
    if (fd < 0) return from_errno();
    *ppstm = new_stream(fd, 0, grfMode, pszFile);
    return S_OK;
}
