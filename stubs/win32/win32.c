/* Stand-in for the user32, kernel32, wintrust and dwmapi entry points the app imports, loaded by
 * Mono through the dllmap files beside each assembly. Strings marshalled as Unicode arrive as
 * UTF-16. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include "window_table.h"

extern char **environ;
typedef int (*window_callback)(intptr_t window, intptr_t parameter);
#define ALIAS(name, other) __typeof__(name) other __attribute__((alias(#name)));

/* UTF-16 to UTF-8; 0 when it does not fit. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        int len = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (n + len >= size) return 0;
        if (len == 1) { out[n++] = (char)c; continue; }
        out[n++] = (char)((0xF00 >> len) | (c >> (6 * (len - 1))));
        for (int i = len - 2; i >= 0; i--) out[n++] = (char)(0x80 | ((c >> (6 * i)) & 0x3F));
    }
    out[n] = 0;
    return 1;
}

/* UTF-8 to UTF-16, writing at most size units with the terminator; returns the full length. */
static uint32_t to_utf16(const char *in, uint16_t *out, uint32_t size)
{
    uint32_t n = 0;
    for (const unsigned char *s = (const unsigned char *)in; *s;) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 1 < size) out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            n++; c = 0xDC00 + (c & 0x3FF);
        }
        if (n + 1 < size) out[n] = (uint16_t)c;
        n++;
    }
    if (size) out[n < size ? n : size - 1] = 0;
    return n;
}

/* Reads a live window record; a record whose owner is gone is deleted. */
static int window_read(intptr_t window, int *pid, char *class_name, size_t size)
{
    char folder[4096], path[4200], line[512];
    int offset = 0;
    window_table_folder(folder, sizeof folder);
    snprintf(path, sizeof path, "%s/%ld", folder, (long)window);
    FILE *file = window > 0 ? fopen(path, "r") : NULL;
    if (!file) return 0;
    int read = fgets(line, sizeof line, file) && sscanf(line, "%d %n", pid, &offset) == 1 && offset > 0;
    fclose(file);
    if (!read) return 0;
    if (*pid <= 0 || (kill(*pid, 0) != 0 && errno == ESRCH)) { unlink(path); return 0; }
    line[strcspn(line, "\r\n")] = 0;
    snprintf(class_name, size, "%s", line + offset);
    return 1;
}

int EnumWindows(window_callback callback, intptr_t parameter)
{
    char folder[4096], class_name[256], *end;
    intptr_t windows[1024];
    int count = 0, pid;
    window_table_folder(folder, sizeof folder);
    DIR *dir = opendir(folder);
    for (struct dirent *entry; dir && count < 1024 && (entry = readdir(dir));) {
        long window = strtol(entry->d_name, &end, 10);
        if (window > 0 && !*end && window_read(window, &pid, class_name, sizeof class_name)) windows[count++] = window;
    }
    if (dir) closedir(dir);
    for (int i = 0; i < count; i++) if (!callback(windows[i], parameter)) break;
    return 1;
}

int GetClassName(intptr_t window, uint16_t *name, int size)
{
    char class_name[256];
    int pid;
    if (size <= 0 || !window_read(window, &pid, class_name, sizeof class_name)) return 0;
    uint32_t length = to_utf16(class_name, name, (uint32_t)size);
    return (int)(length < (uint32_t)size ? length : (uint32_t)size - 1);
}
ALIAS(GetClassName, GetClassNameW)

/* The owner's main thread has the owner's pid as its id. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process)
{
    char class_name[256];
    int pid = 0;
    if (!window_read(window, &pid, class_name, sizeof class_name)) pid = 0;
    if (process) *process = (uint32_t)pid;
    return (uint32_t)pid;
}

/* WM_CLOSE asks a registered window's owner to close; other messages succeed without effect. */
int PostMessage(intptr_t window, uint32_t message, intptr_t w, intptr_t l)
{
    char class_name[256];
    int pid;
    if (message != 0x0010) return 1;
    return window_read(window, &pid, class_name, sizeof class_name) && kill(pid, SIGTERM) == 0;
}

/* Windows the app's forms own are Mono's own, so these give plain answers: no dialogs are found
 * and a message box stays where Mono puts it. */
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
int EnumThreadWindows(uint32_t thread, window_callback callback, intptr_t parameter) { return 1; }
intptr_t GetWindow(intptr_t window, uint32_t command) { return 0; }
int GetWindowRect(intptr_t window, int32_t *rectangle) { memset(rectangle, 0, 16); return 0; }
int ShowWindow(intptr_t window, int command) { return 1; }
int IsWindowVisible(intptr_t window) { return window != 0; }
int SetWindowPos(intptr_t window, intptr_t after, int x, int y, int width, int height, uint32_t flags)
{ return 1; }
intptr_t GetLastActivePopup(intptr_t window) { return window; }
intptr_t SendMessage(intptr_t window, uint32_t message, intptr_t w, const void *l) { return 0; }
ALIAS(SendMessage, SendMessageW)
/* dwmapi: the title bar colour is Mono's own, so the call reports E_NOTIMPL. */
int32_t DwmSetWindowAttribute(intptr_t window, uint32_t attribute, const void *value, uint32_t size) { return (int32_t)0x80004001; }

/* CreateFileW opens for metadata only: it stats the path and returns a token, never an fd, since
 * Mono's SafeFileHandle would not close an fd it did not open itself. The last 64 tokens answer
 * GetFileInformationByHandle. */
#define TOKEN_BASE 0x40000000L
static struct { intptr_t token; struct stat status; } tokens[64];
static unsigned next_token;

static int win32_error(int error) { return error == ENOENT ? 2 : error == ENOTDIR ? 3 : error == EBADF ? 6 : 5; }

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, intptr_t security,
    uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    char name[4096];
    struct stat status;
    if (!to_utf8(path, name, sizeof name)) { errno = 206; return -1; }
    if (stat(name, &status) != 0) { errno = win32_error(errno); return -1; }
    unsigned n = __atomic_fetch_add(&next_token, 1, __ATOMIC_RELAXED);
    tokens[n % 64].status = status;
    tokens[n % 64].token = TOKEN_BASE + (n & 0xFFFFFF);
    return tokens[n % 64].token;
}
ALIAS(CreateFileW, CreateFile)

typedef struct { uint32_t low, high; } filetime;
typedef struct {
    uint32_t attributes;
    filetime created, accessed, written;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} file_information;

static filetime to_filetime(struct timespec time)
{
    uint64_t ticks = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)time.tv_nsec / 100;
    return (filetime){ (uint32_t)ticks, (uint32_t)(ticks >> 32) };
}

/* The device stands for the volume serial and the inode for the file index. */
int GetFileInformationByHandle(intptr_t file, file_information *information)
{
    if (file < TOKEN_BASE || tokens[(file - TOKEN_BASE) % 64].token != file) { errno = 6; return 0; }
    struct stat *s = &tokens[(file - TOKEN_BASE) % 64].status;
    *information = (file_information){
        S_ISDIR(s->st_mode) ? 0x10 : 0x80, to_filetime(s->st_ctim), to_filetime(s->st_atim), to_filetime(s->st_mtim),
        (uint32_t)s->st_dev, (uint32_t)((uint64_t)s->st_size >> 32), (uint32_t)s->st_size, (uint32_t)s->st_nlink,
        (uint32_t)((uint64_t)s->st_ino >> 32), (uint32_t)s->st_ino };
    return 1;
}

/* The handle is a Unix fd; its final path is the /proc link's target. */
uint32_t GetFinalPathNameByHandle(intptr_t file, uint16_t *path, uint32_t size, uint32_t flags)
{
    char link[64], target[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%ld", (long)file);
    ssize_t length = file >= 0 ? readlink(link, target, sizeof target - 1) : (errno = EBADF, -1);
    if (length < 0) { errno = win32_error(errno); return 0; }
    target[length] = 0;
    uint32_t needed = to_utf16(target, path, size);
    return needed < size ? needed : needed + 1;
}
ALIAS(GetFinalPathNameByHandle, GetFinalPathNameByHandleW)

/* WinVerifyTrust checks the file's Authenticode signature with osslsigncode against the CA bundle
 * $MIRINOR_WIN32_CA, else the system's. The closing call (State 2) has nothing to release. */
typedef struct { uint32_t size; const uint16_t *path; intptr_t handle, subject; } trust_file;
typedef struct {
    uint32_t size; intptr_t policy, sip;
    uint32_t ui, revocation, choice; trust_file *file;
    uint32_t state;
} trust_data;

int32_t WinVerifyTrust(intptr_t window, const void *action, trust_data *data)
{
    char name[4096], output[65536];
    const char *bundle = getenv("MIRINOR_WIN32_CA");
    int pipes[2], status = -1;
    size_t used = 0;
    pid_t child;
    if (data->state == 2) return 0;
    if (data->choice != 1 || !data->file || !to_utf8(data->file->path, name, sizeof name)) return (int32_t)0x80070057;
    if (!bundle || !*bundle) bundle = "/etc/ssl/certs/ca-certificates.crt";
    char *argv[] = { "osslsigncode", "verify", "-CAfile", (char *)bundle, "-in", name, NULL };
    posix_spawn_file_actions_t actions;
    if (pipe2(pipes, O_CLOEXEC) != 0) return (int32_t)0x800B0004;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_adddup2(&actions, pipes[1], 1);
    posix_spawn_file_actions_adddup2(&actions, pipes[1], 2);
    int spawned = posix_spawnp(&child, "osslsigncode", &actions, NULL, argv, environ) == 0;
    posix_spawn_file_actions_destroy(&actions);
    close(pipes[1]);
    for (ssize_t n; (n = read(pipes[0], output + used, sizeof output - 1 - used)) != 0;)
        if (n > 0) used += (size_t)n;
        else if (errno != EINTR) break;
    close(pipes[0]);
    output[used] = 0;
    while (spawned && waitpid(child, &status, 0) < 0 && errno == EINTR) {}
    if (spawned && WIFEXITED(status) && WEXITSTATUS(status) == 0) return 0;
    /* TRUST_E_NOSIGNATURE for an unsigned file, else TRUST_E_SUBJECT_NOT_TRUSTED. */
    return (int32_t)(strstr(output, "No signature found") ? 0x800B0100 : 0x800B0004);
}
