/* Stand-in for the few Windows user32.dll and kernel32.dll entry points the add-in calls
 * (GalneNia.NativeMethods), for Mono on Linux through GalneNia.dll.config.
 * Events are files under /tmp/win32stub: "h<handle>" holds '1' (signalled) or '0', so other
 * processes (the ecspawn and electrify stand-ins) see an event by its handle number;
 * "n<name>" holds the handle of a named event. There is no window system: window calls
 * do nothing and succeed. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/utsname.h>

#define DIR "/tmp/win32stub"
typedef struct { int left, top, right, bottom; } RECT;

int ShowWindow(void *w, int cmd) { return 1; }
int BringWindowToTop(void *w) { return 1; }
int SetWindowLong(void *w, int index, int value) { return 0; }
int GetWindowRect(void *w, RECT *r) { memset(r, 0, sizeof *r); return 1; }
void *SetParent(void *child, void *parent) { return 0; }
int MoveWindow(void *w, int x, int y, int cx, int cy, int repaint) { return 1; }
int PostMessage(void *w, unsigned msg, int wp, int lp) { return 1; }

/* True only for a 32-bit process on a 64-bit kernel. */
int IsWow64Process(void *process, int *wow64)
{
    struct utsname u;
    *wow64 = sizeof(void *) == 4 && uname(&u) == 0 && strstr(u.machine, "64") != NULL;
    return 1;
}

static int put_state(intptr_t h, char state)
{
    char path[64];
    snprintf(path, sizeof path, DIR "/h%ld", (long)h);
    int fd = open(path, O_WRONLY | O_CREAT, 0666);
    if (fd < 0)
        return 0;
    int ok = pwrite(fd, &state, 1, 0) == 1;
    close(fd);
    return ok;
}

void *CreateEventW(void *attrs, int manual_reset, int initial_state, const uint16_t *name)
{
    static int count;
    char path[300] = DIR "/n", num[32];
    size_t n = strlen(path);
    intptr_t h = 0;
    mkdir(DIR, 0777);
    chmod(DIR, 01777);
    for (; name && *name && n < sizeof path - 1; name++)  /* name kept to plain characters */
        path[n++] = (*name < 128 && *name != '/') ? (char)*name : '_';
    path[n] = 0;
    FILE *f = name ? fopen(path, "r") : NULL;
    if (f) {                      /* an existing named event: same handle, state unchanged */
        if (fscanf(f, "%ld", (long *)&h) != 1)
            h = 0;
        fclose(f);
        if (h)
            return (void *)h;
    }
    h = (intptr_t)getpid() * 256 + (++count & 255);   /* fits the int the add-in passes on */
    if (!put_state(h, initial_state ? '1' : '0'))
        return 0;
    if (name && (f = fopen(path, "w"))) {
        snprintf(num, sizeof num, "%ld", (long)h);
        fputs(num, f);
        fclose(f);
    }
    return (void *)h;
}

int SetEvent(void *h) { return put_state((intptr_t)h, '1'); }
int ResetEvent(void *h) { return put_state((intptr_t)h, '0'); }
int SetHandleInformation(void *h, unsigned mask, unsigned flags) { return 1; }

/* There are no 8.3 names here: the path comes back as it is. */
unsigned GetShortPathNameW(const uint16_t *path, uint16_t *out, unsigned size)
{
    unsigned n = 0;
    while (path[n])
        n++;
    if (n + 1 > size)
        return n + 1;
    memcpy(out, path, (n + 1) * sizeof *out);
    return n;
}
