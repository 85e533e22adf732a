/* Stand-in for an OFXR provider's OFXRBridgeTray.exe. Started, it arms its package's OpenXR layer
 * (and Vulkan layer, when the package has one) for the current user and shows its tray window;
 * WM_CLOSE (SIGTERM here) disarms, removes the window and exits 0. --settings-only shows only the
 * settings editor's window. The registry is Mono's: $HOME/.mono/registry/CurrentUser. */
#include <errno.h>
#include <limits.h>
#include <signal.h>
#include <string.h>
#include "../win32/window_table.h"

#define OPENXR_KEY "software/khronos/openxr/1/apilayers/implicit"
#define VULKAN_KEY "software/khronos/vulkan/implicitlayers"

static void escape(const char *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text && used + 7 < size; text++) {
        const char *entity = *text == '&' ? "&amp;" : *text == '<' ? "&lt;" : *text == '>' ? "&gt;"
            : *text == '"' ? "&quot;" : *text == '\'' ? "&apos;" : NULL;
        if (entity) used += (size_t)sprintf(out + used, "%s", entity);
        else out[used++] = *text;
    }
    out[used] = 0;
}

/* Sets (enabled 0) or removes the int value named after the manifest in the key's values.xml,
 * keeping every other value as it is. Returns 0 on success. */
static int set_value(const char *key, const char *manifest, int arm)
{
    char folder[PATH_MAX], path[PATH_MAX + 16], temp[PATH_MAX + 32], name[PATH_MAX * 6], quoted[PATH_MAX * 6 + 16];
    const char *home = getenv("HOME");
    if (!home || !*home) return -1;
    snprintf(folder, sizeof folder, "%s/.mono/registry/CurrentUser/%s", home, key);
    for (char *slash = folder + strlen(home) + 1; (slash = strchr(slash, '/')); *slash++ = '/') {
        *slash = 0;
        if (mkdir(folder, 0700) != 0 && errno != EEXIST) return -1;
    }
    if (mkdir(folder, 0700) != 0 && errno != EEXIST) return -1;
    snprintf(path, sizeof path, "%s/values.xml", folder);
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    escape(manifest, name, sizeof name);
    snprintf(quoted, sizeof quoted, "name=\"%s\"", name);

    char *old = NULL;
    size_t length = 0;
    FILE *in = fopen(path, "r");
    if (in) {
        fseek(in, 0, SEEK_END);
        length = (size_t)ftell(in);
        rewind(in);
        old = calloc(length + 1, 1);
        if (!old || fread(old, 1, length, in) != length) { fclose(in); free(old); return -1; }
        fclose(in);
    }
    FILE *out = fopen(temp, "w");
    if (!out) { free(old); return -1; }
    fputs("<values>\n", out);
    for (char *start = old; start && (start = strstr(start, "<value ")); ) {
        char *tag_end = strchr(start, '>'), *end;
        if (!tag_end) break;
        if (tag_end[-1] == '/') end = tag_end + 1;
        else if ((end = strstr(tag_end, "</value>"))) end += strlen("</value>");
        else break;
        char *found = strstr(start, quoted);
        if (!found || found > tag_end) fprintf(out, "%.*s\n", (int)(end - start), start);
        start = end;
    }
    if (arm) fprintf(out, "<value %s\ntype=\"int\">0</value>\n", quoted);
    fputs("</values>\n", out);
    free(old);
    if (fclose(out) != 0 || rename(temp, path) != 0) { unlink(temp); return -1; }
    return 0;
}

int main(int argc, char **argv)
{
    char self[PATH_MAX], openxr[PATH_MAX + 64], vulkan[PATH_MAX + 64];
    int settings_only = argc > 1 && strcmp(argv[1], "--settings-only") == 0, signal_number;
    sigset_t close_signals;
    struct stat info;

    /* For tests and tries only: a tray that fails at start, as one with a missing dependency does. */
    const char *fail = getenv("MIRINOR_TRAY_EXIT_AT_START");
    if (fail && strcmp(fail, "1") == 0) {
        fprintf(stderr, "OFXRBridgeTray: startup failed (MIRINOR_TRAY_EXIT_AT_START=1).\n");
        return 1;
    }
    ssize_t length = readlink("/proc/self/exe", self, sizeof self - 1);
    if (length <= 0) return 1;
    self[length] = 0;
    *strrchr(self, '/') = 0;
    snprintf(openxr, sizeof openxr, "%s/XR_APILAYER_XRFrameBridge_diagnostic.json", self);
    snprintf(vulkan, sizeof vulkan, "%s/OFXR_vulkan_queue_layer.json", self);
    int has_vulkan = stat(vulkan, &info) == 0;

    /* WM_CLOSE arrives as SIGTERM; blocked now so it is taken only by sigwait below. */
    sigemptyset(&close_signals);
    sigaddset(&close_signals, SIGTERM);
    sigaddset(&close_signals, SIGINT);
    sigprocmask(SIG_BLOCK, &close_signals, NULL);

    if (!settings_only) {
        if (stat(openxr, &info) != 0) {
            fprintf(stderr, "OFXRBridgeTray: %s is missing.\n", openxr);
            return 1;
        }
        if (set_value(OPENXR_KEY, openxr, 1) != 0 || (has_vulkan && set_value(VULKAN_KEY, vulkan, 1) != 0)) {
            fprintf(stderr, "OFXRBridgeTray: could not register the layer.\n");
            return 1;
        }
    }
    long window = window_table_register(settings_only ? "OFXRBridgeSettingsV449" : "OFXRBridgeTrayWindow");
    if (!window) return 1;
    sigwait(&close_signals, &signal_number);
    int failed = 0;
    if (!settings_only) {
        failed |= set_value(OPENXR_KEY, openxr, 0);
        if (has_vulkan) failed |= set_value(VULKAN_KEY, vulkan, 0);
    }
    window_table_unregister(window);
    return failed ? 1 : 0;
}
