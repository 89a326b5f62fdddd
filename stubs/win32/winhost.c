/* Stand-in for the Windows DLLs that TelsaNix calls (kernel32, shell32, user32, uxtheme), for Mono on
 * Linux. src/App.config maps those DLLs to libwinhost.so with <dllmap>. Only the functions the
 * project's DllImports declare are here. Paths come as UTF-16 with '\' read as '/'. Errors follow
 * Windows: errno is set to the Win32 code, which Mono's Marshal.GetLastWin32Error returns.
 * The Recycle Bin is the folder "$Recycle.Bin" beside %SystemRoot% (the machine root's Windows). */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t BOOL;

enum { E_FILE_NOT_FOUND = 2, E_PATH_NOT_FOUND = 3, E_ACCESS_DENIED = 5, E_INVALID_HANDLE = 6,
       E_SHARING_VIOLATION = 32, E_DIR_NOT_EMPTY = 145, E_DIRECTORY = 267 };
#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_FLAG_DELETE_ON_CLOSE 0x04000000u

static BOOL fail(int code) { errno = code; return 0; }

/* UTF-16 to UTF-8, '\' to '/'; n < 0 means up to the terminator. */
static char *utf8(const WCHAR *w, long n)
{
    if (!w) return NULL;
    if (n < 0) for (n = 0; w[n]; n++) ;
    char *s = malloc(n * 3 + 1), *o = s;
    for (long i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

/* Error for a path that is not there: 2 when its folder exists, 3 when not. */
static int missing(const char *p)
{
    char *d = strdup(p), *slash = strrchr(d, '/');
    struct stat st;
    int code = E_PATH_NOT_FOUND;
    if (!slash) code = E_FILE_NOT_FOUND;
    else { if (slash == d) slash[1] = 0; else *slash = 0; if (stat(d, &st) == 0 && S_ISDIR(st.st_mode)) code = E_FILE_NOT_FOUND; }
    free(d);
    return code;
}

/* Whether this process holds the file open (looked up through /proc/self/fd). */
static int held_open(const char *p)
{
    char real[PATH_MAX], fd[300], target[PATH_MAX];
    if (!realpath(p, real)) return 0;
    DIR *d = opendir("/proc/self/fd");
    struct dirent *e;
    int held = 0;
    while (d && !held && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        snprintf(fd, sizeof fd, "/proc/self/fd/%s", e->d_name);
        ssize_t n = readlink(fd, target, sizeof target - 1);
        if (n > 0) { target[n] = 0; held = strcmp(target, real) == 0; }
    }
    if (d) closedir(d);
    return held;
}

static int read_only(const struct stat *st) { return !S_ISLNK(st->st_mode) && !(st->st_mode & S_IWUSR); }

static BOOL delete_file(const char *p)
{
    struct stat st;
    if (lstat(p, &st) != 0) return fail(missing(p));
    if (S_ISDIR(st.st_mode) || read_only(&st)) return fail(E_ACCESS_DENIED);
    if (held_open(p)) return fail(E_SHARING_VIOLATION);
    return unlink(p) == 0 ? 1 : fail(E_ACCESS_DENIED);
}

static BOOL remove_dir(const char *p)
{
    struct stat st;
    if (lstat(p, &st) != 0) return fail(missing(p));
    if (S_ISLNK(st.st_mode)) return unlink(p) == 0 ? 1 : fail(E_ACCESS_DENIED); /* the link, never its target */
    if (!S_ISDIR(st.st_mode)) return fail(E_DIRECTORY);
    if (rmdir(p) == 0) return 1;
    return fail(errno == ENOTEMPTY || errno == EEXIST ? E_DIR_NOT_EMPTY : E_ACCESS_DENIED);
}

BOOL DeleteFileW(const WCHAR *path) { char *p = utf8(path, -1); BOOL r = delete_file(p); int e = errno; free(p); errno = e; return r; }
BOOL RemoveDirectoryW(const WCHAR *path) { char *p = utf8(path, -1); BOOL r = remove_dir(p); int e = errno; free(p); errno = e; return r; }

BOOL SetFileAttributesW(const WCHAR *path, uint32_t attrs)
{
    char *p = utf8(path, -1);
    struct stat st;
    BOOL r = 0;
    if (lstat(p, &st) != 0) r = fail(missing(p));
    else if (S_ISLNK(st.st_mode)) r = 1;
    else r = chmod(p, attrs & FILE_ATTRIBUTE_READONLY ? st.st_mode & ~0222 : st.st_mode | S_IWUSR) == 0 ? 1 : fail(E_ACCESS_DENIED);
    int e = errno; free(p); errno = e;
    return r;
}

/* Handles: slots of a small table; only DELETE_ON_CLOSE is acted on, at CloseHandle. */
static struct { char *path; int del; } handles[256];

void *CreateFileW(const WCHAR *path, uint32_t access, uint32_t share, void *sec, uint32_t disp, uint32_t flags, void *templ)
{
    (void)access; (void)share; (void)sec; (void)disp; (void)templ;
    char *p = utf8(path, -1);
    struct stat st;
    int code = 0;
    if (lstat(p, &st) != 0) code = missing(p);
    else if ((flags & FILE_FLAG_DELETE_ON_CLOSE) && read_only(&st)) code = E_ACCESS_DENIED;
    for (int i = 1; !code && i < 256; i++)
        if (!handles[i].path) { handles[i].path = p; handles[i].del = (flags & FILE_FLAG_DELETE_ON_CLOSE) != 0; return (void *)(intptr_t)i; }
    free(p);
    errno = code ? code : E_ACCESS_DENIED;
    return (void *)(intptr_t)-1;
}

BOOL CloseHandle(void *h)
{
    intptr_t i = (intptr_t)h;
    if (i <= 0 || i >= 256 || !handles[i].path) return fail(E_INVALID_HANDLE);
    if (handles[i].del) { struct stat st; if (lstat(handles[i].path, &st) == 0) { if (S_ISDIR(st.st_mode)) rmdir(handles[i].path); else unlink(handles[i].path); } }
    free(handles[i].path);
    handles[i].path = NULL;
    return 1;
}

uint32_t GetOEMCP(void) { return 65001; }

/* BY_HANDLE_FILE_INFORMATION's volume serial (device), file index (inode) and link count, from lstat of
 * the handle's path: hard links of one file share them. The other fields stay 0. */
typedef struct { uint32_t attrs, created[2], accessed[2], written[2], volume, size_high, size_low, links, index_high, index_low; } BY_HANDLE_FILE_INFORMATION;

BOOL GetFileInformationByHandle(void *h, BY_HANDLE_FILE_INFORMATION *info)
{
    intptr_t i = (intptr_t)h;
    struct stat st;
    if (i <= 0 || i >= 256 || !handles[i].path) return fail(E_INVALID_HANDLE);
    if (lstat(handles[i].path, &st) != 0) return fail(missing(handles[i].path));
    memset(info, 0, sizeof *info);
    info->volume = (uint32_t)st.st_dev;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32); info->index_low = (uint32_t)st.st_ino;
    return 1;
}

/* ---- shell32: the Recycle Bin ---- */

static char *bin_dir(void)
{
    const char *sr = getenv("SystemRoot");
    char *b = malloc(PATH_MAX);
    snprintf(b, PATH_MAX, "%s/../$Recycle.Bin", sr ? sr : "/tmp");
    for (char *c = b; *c; c++) if (*c == '\\') *c = '/';
    mkdir(b, 0755);
    return b;
}

/* Calls fn on each entry of folder p (not "." or ".."); returns the sum of what it returns. */
static int64_t each(const char *p, int64_t (*fn)(const char *))
{
    int64_t sum = 0;
    DIR *d = opendir(p);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char *c; if (asprintf(&c, "%s/%s", p, e->d_name) < 0) break;
        sum += fn(c); free(c);
    }
    if (d) closedir(d);
    return sum;
}

/* Removes a tree without following links; returns 0 or a Win32 code. */
static int64_t remove_tree(const char *p)
{
    struct stat st;
    if (lstat(p, &st) != 0) return missing(p);
    if (S_ISDIR(st.st_mode)) { each(p, remove_tree); return rmdir(p) == 0 ? 0 : E_ACCESS_DENIED; }
    return unlink(p) == 0 ? 0 : E_ACCESS_DENIED;
}

/* Whether an item of the bin already has the six characters id after its "$R". */
static int id_taken(const char *bin, const char *id)
{
    DIR *d = opendir(bin);
    struct dirent *e;
    int taken = 0;
    while (d && !taken && (e = readdir(d))) taken = strncmp(e->d_name, "$R", 2) == 0 && strncmp(e->d_name + 2, id, 6) == 0;
    if (d) closedir(d);
    return taken;
}

/* Moves p into the bin renamed as Windows does: "$R", six characters unique in the bin, and p's extension
 * (a folder keeps none). */
static int to_bin(const char *p)
{
    struct stat st;
    if (lstat(p, &st) != 0) return missing(p);
    char *bin = bin_dir(), dest[PATH_MAX], id[7] = "";
    const char *name = strrchr(p, '/'), *ext;
    name = name ? name + 1 : p;
    ext = S_ISDIR(st.st_mode) || !(ext = strrchr(name, '.')) ? "" : ext;
    while (!*id || id_taken(bin, id))
        for (int i = 0; i < 6; i++) id[i] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[rand() % 36];
    snprintf(dest, sizeof dest, "%s/$R%s%s", bin, id, ext);
    free(bin);
    return rename(p, dest) == 0 ? 0 : E_ACCESS_DENIED;
}

typedef struct {
    void *hwnd; uint32_t wFunc; const WCHAR *pFrom, *pTo; uint16_t fFlags;
    BOOL fAnyOperationsAborted; void *hNameMappings; const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;
#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    if (op->wFunc != FO_DELETE || !op->pFrom) return 0x78; /* DE_ACCESSDENIEDSRC */
    int result = 0;
    for (const WCHAR *w = op->pFrom; *w; ) {
        long n = 0; while (w[n]) n++;
        char *p = utf8(w, n);
        int r = op->fFlags & FOF_ALLOWUNDO ? to_bin(p) : (int)remove_tree(p);
        if (r && !result) result = r;
        free(p);
        w += n + 1;
    }
    op->fAnyOperationsAborted = 0;
    return result;
}

static int64_t tree_size(const char *p)
{
    struct stat st;
    if (lstat(p, &st) != 0) return 0;
    return S_ISDIR(st.st_mode) ? each(p, tree_size) : S_ISREG(st.st_mode) ? st.st_size : 0;
}

static int64_t one(const char *p) { (void)p; return 1; }

typedef struct { int32_t cbSize; int64_t i64Size, i64NumItems; } SHQUERYRBINFO;

int SHQueryRecycleBinW(const WCHAR *root, SHQUERYRBINFO *info)
{
    (void)root;
    char *bin = bin_dir();
    info->i64Size = tree_size(bin);
    info->i64NumItems = each(bin, one);
    free(bin);
    return 0;
}

int SHEmptyRecycleBinW(void *hwnd, const WCHAR *root, uint32_t flags)
{
    (void)hwnd; (void)root; (void)flags;
    char *bin = bin_dir();
    each(bin, remove_tree);
    free(bin);
    return 0;
}

/* ---- user32 / uxtheme: Mono draws its own controls ---- */

intptr_t SendMessageW(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
int SetWindowTheme(void *hwnd, const WCHAR *app, const WCHAR *sub) { (void)hwnd; (void)app; (void)sub; return 0; }
