/* Stand-in for Windows' kernel32.dll, for running StorageHealthMonitor under Mono on Linux: only
 * the entry points the program declares (src/Native.cs, src/Relocator.cs, Cli in
 * src/MachineIdentity.cs). Calls on files do the real thing on Linux: a path loses its \\?\ prefix
 * and its backslashes become slashes; \\.\PhysicalDriveN opens the disk image that the machine
 * description (the file named by SHM_MACHINE) names on a line <image disk="N" file="path"/>, a
 * relative path being taken from the description's folder. What only Windows has (NVMe pass-through,
 * volume devices, DOS devices, consoles, cancelling a thread's I/O) fails or answers plainly.
 * A handle is the file descriptor. Mono's SafeFileHandle never closes a descriptor Mono did not
 * open, so a file's descriptor is closed here 1024 file opens later (callers dispose a file handle
 * long before that); a disk's, only by CloseHandle.
 * SetLastError: Mono takes errno as the last error, so errno is set to the Windows error code.
 * Strings arrive as UTF-16. Built by the Makefile beside this file. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <linux/fiemap.h>
#include <linux/fs.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/ioctl.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;
typedef struct { DWORD low, high; } FILETIME;
typedef struct { uintptr_t internal, internal_high; DWORD offset, offset_high; void *event; } OVERLAPPED;
typedef struct { DWORD attributes; FILETIME created, accessed, written; DWORD size_high, size_low, reserved0, reserved1; WCHAR name[260], short_name[14]; } FIND_DATA;
typedef struct { DWORD attributes; FILETIME created, accessed, written; DWORD volume_serial, size_high, size_low, links, index_high, index_low; } FILE_INFO;

#define INVALID ((void *)(intptr_t)-1)
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_CRC 23
#define ERROR_HANDLE_EOF 38
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_NOT_FOUND 1168

/* Which descriptors this library opened, which of them are disks, and the files' latest opens
 * (descriptor + 1) with where each descriptor stands among them. */
static unsigned char opened[1 << 16], disk[1 << 16];
static int recent[1024], next_open;
static unsigned short place[1 << 16];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static BOOL fail(int error) { errno = error; return 0; }

static int win_error(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case EIO: return ERROR_CRC;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case EMFILE: case ENFILE: return ERROR_TOO_MANY_OPEN_FILES;
    default: return ERROR_INVALID_FUNCTION;
    }
}

/* UTF-16 to a new UTF-8 string, surrogate pairs joined. */
static char *utf8(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* UTF-8 to UTF-16 in a buffer of `size` characters; the length written, or -1 when it does not fit. */
static int utf16(const char *s, WCHAR *w, int size)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (n + (c >= 0x10000 ? 2 : 1) >= size) return -1;
        if (c >= 0x10000) { c -= 0x10000; w[n++] = 0xD800 + (c >> 10); w[n++] = 0xDC00 + (c & 0x3FF); }
        else w[n++] = c;
    }
    w[n] = 0;
    return n;
}

/* A Windows path as a Linux one: without \\?\, with slashes. */
static char *unix_path(const WCHAR *name)
{
    char *s = utf8(name);
    if (strncmp(s, "\\\\?\\", 4) == 0) memmove(s, s + 4, strlen(s + 4) + 1);
    for (char *p = s; *p; p++) if (*p == '\\') *p = '/';
    return s;
}

/* The image file the description names for disk n, as a new string; NULL when it names none. */
static char *disk_image(int n)
{
    const char *desc = getenv("SHM_MACHINE"), *slash = desc ? strrchr(desc, '/') : NULL;
    char line[8192], file[PATH_MAX], *result = NULL;
    int number;
    FILE *f = desc ? fopen(desc, "r") : NULL;
    if (!f) return NULL;
    while (!result && fgets(line, sizeof line, f)) {
        char *p = strstr(line, "<image ");
        if (p && sscanf(p, "<image disk=\"%d\" file=\"%4095[^\"]\"", &number, file) == 2 && number == n) {
            int dir = file[0] == '/' || !slash ? 0 : (int)(slash - desc) + 1;
            result = malloc(dir + strlen(file) + 1);
            sprintf(result, "%.*s%s", dir, desc, file);
        }
    }
    fclose(f);
    return result;
}

static void filetime(struct timespec t, FILETIME *ft)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    ft->low = (DWORD)v;
    ft->high = (DWORD)(v >> 32);
}

/* Windows file attributes: directory, read-only, hidden (a dot name, as Mono shows it), reparse
 * point (a symbolic link), else archive. */
static DWORD attributes(const struct stat *st, const char *path)
{
    const char *base = strrchr(path, '/');
    DWORD a = S_ISDIR(st->st_mode) ? 0x10 : 0x20;
    if (!(st->st_mode & 0222)) a |= 0x1;
    if ((base ? base[1] : path[0]) == '.') a |= 0x2;
    if (S_ISLNK(st->st_mode)) a |= 0x400;
    return a;
}

static int64_t size_of(int fd)
{
    struct stat st;
    uint64_t bytes;
    if (fstat(fd, &st) != 0) return -1;
    if (S_ISBLK(st.st_mode)) return ioctl(fd, BLKGETSIZE64, &bytes) == 0 ? (int64_t)bytes : -1;
    return st.st_size;
}

/* Callers only open what exists; the share mode and the flags (no buffering, sequential scan,
 * backup semantics) change nothing here. */
void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *template)
{
    char *path = unix_path(name);
    int is_disk = strncasecmp(path, "//./PhysicalDrive", 17) == 0, fd;
    if (is_disk) {
        char *image = disk_image(atoi(path + 17));
        free(path);
        if (!image) { errno = ERROR_FILE_NOT_FOUND; return INVALID; }
        path = image;
    }
    fd = open(path, (access & 0x40000000u ? O_RDWR : O_RDONLY) | O_CLOEXEC);
    int error = win_error(errno);
    free(path);
    if (fd < 0) { errno = error; return INVALID; }
    pthread_mutex_lock(&lock);
    int old = recent[next_open] - 1;
    if (!is_disk && old >= 0 && opened[old] && !disk[old] && place[old] == next_open) { opened[old] = 0; close(old); }
    if (fd < (1 << 16)) { opened[fd] = 1; disk[fd] = is_disk; }
    if (!is_disk && fd < (1 << 16)) { recent[next_open] = fd + 1; place[fd] = next_open; next_open = (next_open + 1) % 1024; }
    pthread_mutex_unlock(&lock);
    errno = 0;
    return (void *)(intptr_t)fd;
}

BOOL CloseHandle(void *handle)
{
    intptr_t fd = (intptr_t)handle;
    pthread_mutex_lock(&lock);
    if (fd >= 0 && fd < (1 << 16) && opened[fd]) { opened[fd] = disk[fd] = 0; close(fd); }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* At the offset the OVERLAPPED gives; as on Windows, a failing read fails whole, and a read that
 * starts at the end fails with ERROR_HANDLE_EOF. */
BOOL ReadFile(void *handle, void *buffer, int count, int *read, OVERLAPPED *overlapped)
{
    off_t at = (off_t)((uint64_t)overlapped->offset_high << 32 | overlapped->offset);
    int done = 0;
    *read = 0;
    while (done < count) {
        ssize_t n = pread((int)(intptr_t)handle, (char *)buffer + done, count - done, at + done);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) return fail(win_error(errno));
        if (n == 0) break;
        done += n;
    }
    *read = done;
    overlapped->internal_high = done;
    return done > 0 || count == 0 ? 1 : fail(ERROR_HANDLE_EOF);
}

BOOL GetFileSizeEx(void *handle, int64_t *size)
{
    int64_t n = size_of((int)(intptr_t)handle);
    if (n < 0) return fail(win_error(errno));
    *size = n;
    return 1;
}

/* A file's extents (FSCTL_GET_RETRIEVAL_POINTERS) from FIEMAP, in clusters of the file system's
 * block size, which GetDiskFreeSpaceW reports too; a hole is a run at cluster -1, as on NTFS. */
static BOOL extents(int fd, const uint8_t *in, uint8_t *out, int size, int *returned)
{
    struct statvfs vfs;
    struct { int64_t next, lcn; } *runs = NULL;
    size_t n = 0, room = 0, i = 0;
    int64_t start = *(const int64_t *)in, vcn = 0, capacity = (size - 16) / 16, count = 0;
    uint64_t from = 0;
    if (capacity < 1) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (fstatvfs(fd, &vfs) != 0) return fail(win_error(errno));
    int64_t cluster = vfs.f_frsize;
    struct fiemap *map = malloc(sizeof *map + 256 * sizeof(struct fiemap_extent));
    for (int last = 0; !last; ) {
        memset(map, 0, sizeof *map);
        map->fm_start = from;
        map->fm_length = FIEMAP_MAX_OFFSET - from;
        map->fm_flags = FIEMAP_FLAG_SYNC;
        map->fm_extent_count = 256;
        if (ioctl(fd, FS_IOC_FIEMAP, map) != 0) { int e = win_error(errno); free(map); free(runs); return fail(e); }
        if (map->fm_mapped_extents == 0) break;
        for (unsigned k = 0; k < map->fm_mapped_extents; k++) {
            struct fiemap_extent *e = &map->fm_extents[k];
            last = e->fe_flags & FIEMAP_EXTENT_LAST;
            from = e->fe_logical + e->fe_length;
            if (e->fe_flags & FIEMAP_EXTENT_DATA_INLINE) continue;
            int64_t first = e->fe_logical / cluster, next = (from + cluster - 1) / cluster;
            if (n + 2 > room) runs = realloc(runs, (room = room * 2 + 16) * sizeof *runs);
            if (first > vcn) { runs[n].next = first; runs[n++].lcn = -1; }
            runs[n].next = next;
            runs[n++].lcn = e->fe_physical / cluster;
            vcn = next;
        }
    }
    free(map);
    while (i < n && runs[i].next <= start) i++;
    if (i == n) { free(runs); return fail(ERROR_HANDLE_EOF); }
    *(int64_t *)(out + 8) = i ? runs[i - 1].next : 0;
    for (; i < n && count < capacity; i++, count++) {
        *(int64_t *)(out + 16 + 16 * count) = runs[i].next;
        *(int64_t *)(out + 24 + 16 * count) = runs[i].lcn;
    }
    free(runs);
    *(int32_t *)out = (int32_t)count;
    *returned = 16 + 16 * count;
    return i < n ? fail(ERROR_MORE_DATA) : 1;
}

/* Disk handles answer the size and geometry (for an image: 512-byte sectors); files answer their
 * extents; the NVMe pass-through, volume extents and the dirty bit are Windows' own. */
BOOL DeviceIoControl(void *handle, DWORD code, uint8_t *in, int in_size, uint8_t *out, int out_size, int *returned, void *overlapped)
{
    int fd = (int)(intptr_t)handle, sector = 512;
    int is_disk = fd >= 0 && fd < (1 << 16) && disk[fd];
    *returned = 0;
    if (code == 0x90073u) return in_size >= 8 ? extents(fd, in, out, out_size, returned) : fail(ERROR_INVALID_PARAMETER);
    if (!is_disk) return fail(ERROR_INVALID_FUNCTION);
    if (code == 0x2D1400u || code == 0x2DD3C0u) return fail(ERROR_NOT_SUPPORTED);
    int64_t size = size_of(fd);
    if (size < 0) return fail(win_error(errno));
    struct stat st;
    if (fstat(fd, &st) == 0 && S_ISBLK(st.st_mode)) ioctl(fd, BLKSSZGET, &sector);
    if (code == 0x7405Cu) {
        if (out_size < 8) return fail(ERROR_INSUFFICIENT_BUFFER);
        *(int64_t *)out = size;
        *returned = 8;
        return 1;
    }
    if (code == 0x70000u || code == 0x700A0u) {
        int length = code == 0x70000u ? 24 : 32;
        if (out_size < length) return fail(ERROR_INSUFFICIENT_BUFFER);
        memset(out, 0, length);
        *(int64_t *)out = size / (255LL * 63 * sector);                     /* cylinders */
        *(int32_t *)(out + 8) = 12;                                         /* FixedMedia */
        *(int32_t *)(out + 12) = 255;
        *(int32_t *)(out + 16) = 63;
        *(int32_t *)(out + 20) = sector;
        if (length == 32) *(int64_t *)(out + 24) = size;
        *returned = length;
        return 1;
    }
    return fail(ERROR_INVALID_FUNCTION);
}

BOOL GetVolumeNameForVolumeMountPointW(const WCHAR *mount_point, WCHAR *volume, int length) { return fail(ERROR_NOT_SUPPORTED); }

int QueryDosDeviceW(const WCHAR *device, WCHAR *target, int length) { return fail(ERROR_FILE_NOT_FOUND); }

void *VirtualAlloc(void *address, size_t size, DWORD type, DWORD protect)
{
    long page = sysconf(_SC_PAGESIZE);
    char *p = mmap(NULL, size + page, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) { errno = 8; return NULL; }                        /* not enough memory */
    *(size_t *)p = size + page;
    return p + page;
}

BOOL VirtualFree(void *address, size_t size, DWORD type)
{
    char *p = (char *)address - sysconf(_SC_PAGESIZE);
    return munmap(p, *(size_t *)p) == 0 ? 1 : fail(ERROR_INVALID_PARAMETER);
}

int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }

/* Thread handles stand above every descriptor; nothing is kept for them. */
void *OpenThread(DWORD access, BOOL inherit, int thread) { return (void *)(((intptr_t)1 << 32) + thread); }

void *GetCurrentThread(void) { return (void *)(intptr_t)-2; }

BOOL SetThreadPriority(void *thread, int priority) { return 1; }

/* Reads on Linux cannot be called off: nothing was cancelled. */
BOOL CancelSynchronousIo(void *thread) { return fail(ERROR_NOT_FOUND); }

/* Cluster = the file system's block size in 512-byte sectors. */
BOOL GetDiskFreeSpaceW(const WCHAR *root, DWORD *sectors_per_cluster, DWORD *bytes_per_sector, DWORD *free_clusters, DWORD *total_clusters)
{
    struct statvfs vfs;
    char *path = unix_path(root);
    int ok = statvfs(path, &vfs) == 0, e = errno;
    free(path);
    if (!ok) return fail(win_error(e));
    *bytes_per_sector = 512;
    *sectors_per_cluster = vfs.f_frsize / 512;
    *free_clusters = vfs.f_bavail > 0xFFFFFFFFu ? 0xFFFFFFFFu : (DWORD)vfs.f_bavail;
    *total_clusters = vfs.f_blocks > 0xFFFFFFFFu ? 0xFFFFFFFFu : (DWORD)vfs.f_blocks;
    return 1;
}

static void up(char *path)
{
    char *slash = strrchr(path, '/');
    if (slash) slash[slash == path] = 0;
    else path[0] = 0;
}

/* The mount point the path lives on, with a trailing slash: from the deepest existing folder the
 * path names or lies in, climbed while the parent is on the same device. */
BOOL GetVolumePathNameW(const WCHAR *name, WCHAR *volume, int length)
{
    char *path = unix_path(name), *parent = malloc(strlen(path) + 2);
    struct stat st, above;
    while (path[0] && stat(path, &st) != 0) up(path);
    int ok = path[0] == '/';
    while (ok && strcmp(path, "/") != 0) {
        strcpy(parent, path);
        up(parent);
        if (stat(parent, &above) != 0 || above.st_dev != st.st_dev) break;
        strcpy(path, parent);
    }
    if (ok && strcmp(path, "/") != 0) strcat(path, "/");
    int written = ok ? utf16(path, volume, length) : 0;
    free(path);
    free(parent);
    if (!ok) return fail(ERROR_PATH_NOT_FOUND);
    return written < 0 ? fail(ERROR_INSUFFICIENT_BUFFER) : 1;
}

/* The entry itself, not a listing: no wildcards, and no FindNextFile to go on with. A symbolic
 * link reads as a reparse point with the symbolic-link tag. */
void *FindFirstFileW(const WCHAR *name, FIND_DATA *data)
{
    char *path = unix_path(name);
    struct stat st;
    if (lstat(path, &st) != 0) { int e = win_error(errno); free(path); errno = e; return INVALID; }
    memset(data, 0, sizeof *data);
    data->attributes = attributes(&st, path);
    if (S_ISLNK(st.st_mode)) data->reserved0 = 0xA000000Cu;
    filetime(st.st_ctim, &data->created);
    filetime(st.st_atim, &data->accessed);
    filetime(st.st_mtim, &data->written);
    data->size_high = (DWORD)((uint64_t)st.st_size >> 32);
    data->size_low = (DWORD)st.st_size;
    const char *base = strrchr(path, '/');
    utf16(base && base[1] ? base + 1 : path, data->name, 260);
    free(path);
    errno = 0;
    return (void *)(intptr_t)1;
}

BOOL FindClose(void *handle) { return 1; }

BOOL GetFileInformationByHandle(void *handle, FILE_INFO *info)
{
    struct stat st;
    if (fstat((int)(intptr_t)handle, &st) != 0) return fail(win_error(errno));
    memset(info, 0, sizeof *info);
    info->attributes = attributes(&st, "");
    filetime(st.st_ctim, &info->created);
    filetime(st.st_atim, &info->accessed);
    filetime(st.st_mtim, &info->written);
    info->volume_serial = (DWORD)st.st_dev;
    info->size_high = (DWORD)((uint64_t)st.st_size >> 32);
    info->size_low = (DWORD)st.st_size;
    info->links = (DWORD)st.st_nlink;
    info->index_high = (DWORD)((uint64_t)st.st_ino >> 32);
    info->index_low = (DWORD)st.st_ino;
    return 1;
}

/* A process started from a terminal already writes to it: there is no console to attach to. */
BOOL AttachConsole(int process) { return fail(ERROR_ACCESS_DENIED); }
