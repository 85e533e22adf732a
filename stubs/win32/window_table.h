/* Stand-in for Windows' list of top-level windows, shared by the win32 stand-in library
 * (EnumWindows, GetClassName, GetWindowThreadProcessId, PostMessage) and the stand-in programs
 * that own a window. Each window is one file in the table folder, named by its handle and holding
 * "<owner pid> <class name>". The folder is $MIRINOR_WIN32_WINDOWS, else
 * /tmp/mirinor-win32-windows-<uid>. */
#ifndef MIRINOR_WINDOW_TABLE_H
#define MIRINOR_WINDOW_TABLE_H
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

static void window_table_folder(char *out, size_t size)
{
    const char *folder = getenv("MIRINOR_WIN32_WINDOWS");
    if (folder && *folder) snprintf(out, size, "%s", folder);
    else snprintf(out, size, "/tmp/mirinor-win32-windows-%u", (unsigned)getuid());
    mkdir(out, 0700);
}

/* Registers a window of this process and returns its handle; 0 when the table can't be written. */
static long window_table_register(const char *class_name)
{
    static int next;
    char folder[4096], path[4200], temp[4210];
    long handle = (long)getpid() * 16 + (++next & 15);
    window_table_folder(folder, sizeof folder);
    snprintf(path, sizeof path, "%s/%ld", folder, handle);
    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *file = fopen(temp, "w");
    if (!file) return 0;
    fprintf(file, "%d %s\n", (int)getpid(), class_name);
    if (fclose(file) != 0 || rename(temp, path) != 0) return 0;
    return handle;
}

static void window_table_unregister(long handle)
{
    char folder[4096], path[4200];
    window_table_folder(folder, sizeof folder);
    snprintf(path, sizeof path, "%s/%ld", folder, handle);
    unlink(path);
}
#endif
