/*
 * STAND-IN, not Windows: the few user32, kernel32, advapi32, dwmapi, shcore, pdh and dxgi functions
 * that FenneNex.Input.exe and CaptureHelper.exe call, built as one Linux library that Mono maps
 * those DLL names to (see each program's App.config). It does the work on data of this machine:
 *  - The desktop is read from the text file named by FENNENEX_DESKTOP (see desktop.txt):
 *      monitor NAME LEFT TOP RIGHT BOTTOM WORKLEFT WORKTOP WORKRIGHT WORKBOTTOM DPI
 *      window PID SHOW LEFT TOP RIGHT BOTTOM TITLE   (top of the z-order first; SHOW 1 normal,
 *                                                      2 minimised, 3 maximised; screen pixels)
 *      foreground N                                  (1-based window line; default 1)
 *      input-desktop NAME                            (default Default; Winlogon = secure desktop)
 *      adapter LUIDHIGH LUIDLOW FLAGS NAME           (a graphics card; luid parts in hex, FLAGS 2 =
 *                                                      software adapter)
 *      gpu-engine INSTANCE PERCENT                   (a GPU Engine counter instance, such as
 *                                                      pid_1234_luid_0x00000000_0x0000abcd_phys_0_eng_0_engtype_3D,
 *                                                      and its utilization percentage)
 *    It is read again when it changes, and SetWindowPlacement writes moved windows back to it.
 *    A window placement's normal rectangle is its screen rectangle here.
 *  - SendInput moves the cursor, writes each injected event as a line to the file named by
 *    FENNENEX_INPUT_LOG (else stderr) and calls the installed low-level hooks with the injected
 *    flag. The hook thread's GetMessageW waits until PostThreadMessageW posts WM_QUIT, and
 *    meanwhile hands the hooks, as physical input, each line appended to the file named by
 *    FENNENEX_LOCAL_INPUT: "move X Y", "down X Y", "up X Y" (left button) or "key VK".
 *  - Processor and memory figures come from /proc/stat and /proc/meminfo; processes and tokens
 *    answer for pids that exist in /proc (integrity high for root's, medium for others').
 *  - pdh serves the GPU Engine utilization counter from the gpu-engine lines, dxgi enumerates the
 *    adapter lines; with no adapter line there is no graphics card and the counter can't be added.
 *    The input desktop belongs to the active session.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/syscall.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*MonitorEnumProc)(void *, void *, RECT *, intptr_t);
typedef BOOL (*WindowEnumProc)(void *, intptr_t);
typedef intptr_t (*HookProc)(int, uintptr_t, void *);

#define MAX_MONITORS 16
#define MAX_WINDOWS 128
#define MAX_ADAPTERS 16
#define MAX_ENGINES 128
#define MONITOR_BASE 0x1000
#define WINDOW_BASE 0x10
#define CREATED_BASE 0x400

typedef struct { char name[32]; RECT bounds, work; unsigned dpi; } Monitor;
typedef struct { uint32_t pid; int show; RECT rect; char title[256]; uint32_t style; int used; } Window;
typedef struct { uint32_t luid_high, luid_low, flags; char name[256]; } Adapter;
typedef struct { char instance[128]; double percent; } Engine;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Monitor monitors[MAX_MONITORS];
static int monitor_count;
static Window windows[MAX_WINDOWS], created[16];
static int window_count, foreground = WINDOW_BASE;
static Adapter adapters[MAX_ADAPTERS];
static Engine engines[MAX_ENGINES];
static int adapter_count, engine_count;
static char input_desktop[32] = "Default";
static struct timespec loaded;
static POINT cursor = { -1, -1 };
static HookProc hooks[2][4]; /* [0] mouse, [1] keyboard */
static long quit_threads[16];
static long local_offset = -1; /* -1 until the first look, which skips what is already there */

static const char *desktop_path(void) { return getenv("FENNENEX_DESKTOP"); }

/* Reads the desktop file again when its modification time changed. */
static void load(void) {
    struct stat info;
    const char *path = desktop_path();
    if (!path || stat(path, &info) != 0 ||
        (info.st_mtim.tv_sec == loaded.tv_sec && info.st_mtim.tv_nsec == loaded.tv_nsec)) return;
    FILE *file = fopen(path, "r");
    if (!file) return;
    loaded = info.st_mtim;
    monitor_count = window_count = adapter_count = engine_count = 0;
    foreground = WINDOW_BASE;
    strcpy(input_desktop, "Default");
    char line[512];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        Monitor *m = &monitors[monitor_count];
        Window *w = &windows[window_count];
        Adapter *a = &adapters[adapter_count];
        Engine *e = &engines[engine_count];
        int offset = 0, index;
        if (monitor_count < MAX_MONITORS && sscanf(line, "monitor %31s %d %d %d %d %d %d %d %d %u", m->name,
                &m->bounds.left, &m->bounds.top, &m->bounds.right, &m->bounds.bottom, &m->work.left,
                &m->work.top, &m->work.right, &m->work.bottom, &m->dpi) == 10) {
            monitor_count++;
        } else if (window_count < MAX_WINDOWS && sscanf(line, "window %u %d %d %d %d %d %n", &w->pid, &w->show,
                &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom, &offset) == 6 && offset > 0) {
            snprintf(w->title, sizeof w->title, "%s", line + offset);
            w->style = 0x10CF0000; /* visible overlapped window with a caption */
            w->used = 1;
            window_count++;
        } else if (adapter_count < MAX_ADAPTERS && sscanf(line, "adapter %x %x %u %n", &a->luid_high, &a->luid_low,
                &a->flags, &offset) == 3 && offset > 0) {
            snprintf(a->name, sizeof a->name, "%s", line + offset);
            adapter_count++;
        } else if (engine_count < MAX_ENGINES && sscanf(line, "gpu-engine %127s %lf", e->instance, &e->percent) == 2) {
            engine_count++;
        } else if (sscanf(line, "foreground %d", &index) == 1) {
            foreground = WINDOW_BASE + index - 1;
        } else {
            sscanf(line, "input-desktop %31s", input_desktop);
        }
    }
    fclose(file);
}

/* Writes the desktop back, so a moved window stays moved for the next reader. */
static void save(void) {
    const char *path = desktop_path();
    FILE *file = path ? fopen(path, "w") : NULL;
    if (!file) return;
    for (int i = 0; i < monitor_count; i++) {
        Monitor *m = &monitors[i];
        fprintf(file, "monitor %s %d %d %d %d %d %d %d %d %u\n", m->name, m->bounds.left, m->bounds.top,
            m->bounds.right, m->bounds.bottom, m->work.left, m->work.top, m->work.right, m->work.bottom, m->dpi);
    }
    for (int i = 0; i < window_count; i++) {
        Window *w = &windows[i];
        fprintf(file, "window %u %d %d %d %d %d %s\n", w->pid, w->show, w->rect.left, w->rect.top,
            w->rect.right, w->rect.bottom, w->title);
    }
    if (foreground >= WINDOW_BASE && foreground < WINDOW_BASE + window_count)
        fprintf(file, "foreground %d\n", foreground - WINDOW_BASE + 1);
    fprintf(file, "input-desktop %s\n", input_desktop);
    for (int i = 0; i < adapter_count; i++)
        fprintf(file, "adapter 0x%08x 0x%08x %u %s\n", adapters[i].luid_high, adapters[i].luid_low, adapters[i].flags, adapters[i].name);
    for (int i = 0; i < engine_count; i++) fprintf(file, "gpu-engine %s %g\n", engines[i].instance, engines[i].percent);
    fclose(file);
    struct stat info;
    if (stat(path, &info) == 0) loaded = info.st_mtim;
}

static Window *window_of(void *handle) {
    intptr_t h = (intptr_t)handle;
    if (h >= CREATED_BASE && h < CREATED_BASE + 16 && created[h - CREATED_BASE].used) return &created[h - CREATED_BASE];
    if (h >= WINDOW_BASE && h < WINDOW_BASE + window_count) return &windows[h - WINDOW_BASE];
    return NULL;
}

static Monitor *monitor_of(void *handle) {
    intptr_t h = (intptr_t)handle - MONITOR_BASE;
    return h >= 0 && h < monitor_count ? &monitors[h] : NULL;
}

static int contains(RECT r, int x, int y) { return x >= r.left && x < r.right && y >= r.top && y < r.bottom; }

static RECT virtual_desktop(void) {
    RECT all = { 0, 0, 0, 0 };
    for (int i = 0; i < monitor_count; i++) {
        RECT b = monitors[i].bounds;
        if (i == 0 || b.left < all.left) all.left = b.left;
        if (i == 0 || b.top < all.top) all.top = b.top;
        if (i == 0 || b.right > all.right) all.right = b.right;
        if (i == 0 || b.bottom > all.bottom) all.bottom = b.bottom;
    }
    return all;
}

static Monitor *primary(void) {
    for (int i = 0; i < monitor_count; i++) if (contains(monitors[i].bounds, 0, 0)) return &monitors[i];
    return monitor_count ? &monitors[0] : NULL;
}

static void place_cursor(void) {
    Monitor *m = primary();
    if (cursor.x == -1 && cursor.y == -1 && m) {
        cursor.x = (m->bounds.left + m->bounds.right) / 2;
        cursor.y = (m->bounds.top + m->bounds.bottom) / 2;
    }
}

/* UTF-8 to UTF-16, at most count units including the terminator; returns the units written. */
static int widen(const char *text, WCHAR *out, int count) {
    int n = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && n < count - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= count) break;
            c -= 0x10000;
            out[n++] = 0xD800 | (c >> 10);
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (WCHAR)c;
    }
    out[n] = 0;
    return n;
}

static void narrow(const WCHAR *text, char *out, int count) {
    int n = 0;
    for (; text && *text && n < count - 4; text++) {
        uint32_t c = *text;
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* ---- user32: monitors and windows ---- */

BOOL EnumDisplayMonitors(void *dc, RECT *clip, MonitorEnumProc callback, intptr_t data) {
    pthread_mutex_lock(&lock);
    load();
    int count = monitor_count;
    Monitor copy[MAX_MONITORS];
    memcpy(copy, monitors, sizeof copy);
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < count; i++)
        if (!callback((void *)(intptr_t)(MONITOR_BASE + i), dc, &copy[i].bounds, data)) break;
    return 1;
}

typedef struct { DWORD size; RECT monitor, work; DWORD flags; WCHAR device[32]; } MonitorInfo;

BOOL GetMonitorInfoW(void *handle, MonitorInfo *info) {
    pthread_mutex_lock(&lock);
    Monitor *m = monitor_of(handle);
    if (m) {
        info->monitor = m->bounds;
        info->work = m->work;
        info->flags = m == primary() ? 1 : 0;
        widen(m->name, info->device, 32);
    }
    pthread_mutex_unlock(&lock);
    return m != NULL;
}

int GetDpiForMonitor(void *handle, int type, unsigned *x, unsigned *y) {
    Monitor *m = monitor_of(handle);
    if (!m) return 0x80070057; /* E_INVALIDARG */
    *x = *y = m->dpi;
    return 0;
}

/* The monitor that shares the most area with the window, or none. */
void *MonitorFromWindow(void *handle, DWORD flags) {
    pthread_mutex_lock(&lock);
    Window *w = window_of(handle);
    intptr_t best = 0;
    long most = 0;
    for (int i = 0; w && i < monitor_count; i++) {
        RECT a = w->rect, b = monitors[i].bounds;
        long width = (a.right < b.right ? a.right : b.right) - (a.left > b.left ? a.left : b.left);
        long height = (a.bottom < b.bottom ? a.bottom : b.bottom) - (a.top > b.top ? a.top : b.top);
        if (width > 0 && height > 0 && width * height > most) { most = width * height; best = MONITOR_BASE + i; }
    }
    pthread_mutex_unlock(&lock);
    return (void *)best;
}

BOOL EnumWindows(WindowEnumProc callback, intptr_t data) {
    pthread_mutex_lock(&lock);
    load();
    int count = window_count;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < 16; i++)
        if (created[i].used && !callback((void *)(intptr_t)(CREATED_BASE + i), data)) return 1;
    for (int i = 0; i < count; i++)
        if (!callback((void *)(intptr_t)(WINDOW_BASE + i), data)) break;
    return 1;
}

void *GetForegroundWindow(void) { pthread_mutex_lock(&lock); load(); void *w = window_of((void *)(intptr_t)foreground) ? (void *)(intptr_t)foreground : NULL; pthread_mutex_unlock(&lock); return w; }
BOOL SetForegroundWindow(void *handle) { if (!window_of(handle)) return 0; foreground = (int)(intptr_t)handle; return 1; }
void *GetShellWindow(void) { return NULL; }
void *GetWindow(void *handle, DWORD command) { return NULL; }
void *GetAncestor(void *handle, DWORD flags) { return handle; }
BOOL IsWindowVisible(void *handle) { Window *w = window_of(handle); return w != NULL && (w->style & 0x10000000) != 0; }
BOOL IsIconic(void *handle) { Window *w = window_of(handle); return w != NULL && w->show == 2; }
BOOL GetWindowDisplayAffinity(void *handle, DWORD *affinity) { *affinity = 0; return window_of(handle) != NULL; }
int DwmGetWindowAttribute(void *handle, DWORD attribute, DWORD *value, DWORD size) { *value = 0; return window_of(handle) ? 0 : 0x80070057; }
intptr_t GetWindowLongPtrW(void *handle, int index) { Window *w = window_of(handle); return w && index == -16 ? w->style : 0; }

DWORD GetWindowThreadProcessId(void *handle, DWORD *pid) {
    Window *w = window_of(handle);
    if (pid) *pid = w ? w->pid : 0;
    return w ? (DWORD)(intptr_t)handle + 100 : 0;
}

int GetWindowTextW(void *handle, WCHAR *text, int count) {
    Window *w = window_of(handle);
    if (!w || count < 1) return 0;
    return widen(w->title, text, count);
}

BOOL GetWindowRect(void *handle, RECT *rect) { Window *w = window_of(handle); if (w) *rect = w->rect; return w != NULL; }

typedef struct { DWORD length, flags, show; POINT minimum, maximum; RECT normal; } Placement;

BOOL GetWindowPlacement(void *handle, Placement *placement) {
    Window *w = window_of(handle);
    if (!w) return 0;
    placement->flags = 0;
    placement->show = w->show;
    placement->normal = w->rect;
    return 1;
}

BOOL SetWindowPlacement(void *handle, Placement *placement) {
    pthread_mutex_lock(&lock);
    Window *w = window_of(handle);
    if (w) {
        w->rect = placement->normal;
        w->show = placement->show == 4 ? 1 : placement->show;
        if (w >= windows && w < windows + MAX_WINDOWS) save();
    }
    pthread_mutex_unlock(&lock);
    return w != NULL;
}

/* The topmost visible, not minimised window under the point. */
void *WindowFromPoint(POINT point) {
    pthread_mutex_lock(&lock);
    load();
    intptr_t found = 0;
    for (int i = 0; i < 16 && !found; i++)
        if (created[i].used && contains(created[i].rect, point.x, point.y)) found = CREATED_BASE + i;
    for (int i = 0; i < window_count && !found; i++)
        if (windows[i].show != 2 && contains(windows[i].rect, point.x, point.y)) found = WINDOW_BASE + i;
    pthread_mutex_unlock(&lock);
    return (void *)found;
}

void *CreateWindowExW(DWORD ex, const WCHAR *class_name, const WCHAR *title, DWORD style, int x, int y,
        int width, int height, void *parent, void *menu, void *instance, void *param) {
    pthread_mutex_lock(&lock);
    intptr_t handle = 0;
    for (int i = 0; i < 16 && !handle; i++) {
        if (created[i].used) continue;
        Window *w = &created[i];
        memset(w, 0, sizeof *w);
        w->used = 1;
        w->pid = getpid();
        w->show = 1;
        w->style = style;
        w->rect = (RECT){ x, y, x + width, y + height };
        narrow(title, w->title, sizeof w->title);
        handle = CREATED_BASE + i;
    }
    pthread_mutex_unlock(&lock);
    return (void *)handle;
}

BOOL DestroyWindow(void *handle) {
    intptr_t h = (intptr_t)handle - CREATED_BASE;
    if (h < 0 || h >= 16 || !created[h].used) return 0;
    created[h].used = 0;
    return 1;
}

int GetSystemMetrics(int index) {
    pthread_mutex_lock(&lock);
    load();
    RECT all = virtual_desktop();
    Monitor *m = primary();
    pthread_mutex_unlock(&lock);
    switch (index) {
        case 0: return m ? m->bounds.right - m->bounds.left : 0;
        case 1: return m ? m->bounds.bottom - m->bounds.top : 0;
        case 76: return all.left;
        case 77: return all.top;
        case 78: return all.right - all.left;
        case 79: return all.bottom - all.top;
        default: return 0;
    }
}

BOOL SetProcessDpiAwarenessContext(void *context) { return 1; }
BOOL GetCursorPos(POINT *point) { pthread_mutex_lock(&lock); load(); place_cursor(); *point = cursor; pthread_mutex_unlock(&lock); return 1; }

/* ---- user32: input, hooks and the message loop ---- */

typedef struct { int32_t dx, dy; DWORD data, flags, time; uintptr_t extra; } MouseInput;
typedef struct { uint16_t vk, scan; DWORD flags, time; uintptr_t extra; } KeyboardInput;
typedef struct { DWORD type; union { MouseInput mouse; KeyboardInput keyboard; } u; } Input;
typedef struct { POINT point; DWORD data, flags, time; uintptr_t extra; } MouseHook;
typedef struct { DWORD vk, scan, flags, time; uintptr_t extra; } KeyboardHook;

static void note(const char *format, ...) __attribute__((format(printf, 1, 2)));
static void note(const char *format, ...) {
    const char *path = getenv("FENNENEX_INPUT_LOG");
    FILE *file = path ? fopen(path, "a") : stderr;
    if (!file) return;
    __builtin_va_list args;
    __builtin_va_start(args, format);
    vfprintf(file, format, args);
    __builtin_va_end(args);
    fputc('\n', file);
    if (file != stderr) fclose(file);
}

static void mouse_hooks(uintptr_t message, DWORD data, DWORD flags) {
    MouseHook event = { cursor, data, flags, 0, 0 };
    for (int i = 0; i < 4; i++) if (hooks[0][i]) hooks[0][i](0, message, &event);
}

static void keyboard_hooks(DWORD vk, DWORD scan, int down, DWORD flags) {
    KeyboardHook event = { vk, scan, flags | (down ? 0 : 0x80), 0, 0 };
    for (int i = 0; i < 4; i++) if (hooks[1][i]) hooks[1][i](0, down ? 0x100 : 0x101, &event);
}

static const struct { DWORD flag; const char *name; uintptr_t message; } Buttons[] = {
    { 0x2, "left-down", 0x201 }, { 0x4, "left-up", 0x202 }, { 0x8, "right-down", 0x204 }, { 0x10, "right-up", 0x205 },
    { 0x20, "middle-down", 0x207 }, { 0x40, "middle-up", 0x208 }, { 0x80, "x-down", 0x20B }, { 0x100, "x-up", 0x20C }
};

DWORD SendInput(DWORD count, Input *inputs, int size) {
    if (size != (int)sizeof(Input)) return 0;
    pthread_mutex_lock(&lock);
    load();
    place_cursor();
    for (DWORD n = 0; n < count; n++) {
        if (inputs[n].type == 0) {
            MouseInput *m = &inputs[n].u.mouse;
            if (m->flags & 0x1) {
                RECT all = virtual_desktop();
                if (m->flags & 0x8000) {
                    cursor.x = all.left + (int)((m->dx * (double)(all.right - all.left - 1)) / 65535 + 0.5);
                    cursor.y = all.top + (int)((m->dy * (double)(all.bottom - all.top - 1)) / 65535 + 0.5);
                } else {
                    cursor.x += m->dx;
                    cursor.y += m->dy;
                }
                note("mouse move %d %d", cursor.x, cursor.y);
                mouse_hooks(0x200, 0, 1);
            }
            for (int b = 0; b < 8; b++) {
                if (!(m->flags & Buttons[b].flag)) continue;
                note("mouse %s %d %d%s", Buttons[b].name, cursor.x, cursor.y, b >= 6 ? (m->data == 1 ? " x1" : " x2") : "");
                mouse_hooks(Buttons[b].message, b >= 6 ? m->data << 16 : 0, 1);
            }
            if (m->flags & 0x800) { note("mouse wheel %d", (int32_t)m->data); mouse_hooks(0x20A, m->data << 16, 1); }
            if (m->flags & 0x1000) { note("mouse hwheel %d", (int32_t)m->data); mouse_hooks(0x20E, m->data << 16, 1); }
        } else if (inputs[n].type == 1) {
            KeyboardInput *k = &inputs[n].u.keyboard;
            int down = !(k->flags & 0x2);
            if (k->flags & 0x4) note("key %s unicode U+%04X", down ? "down" : "up", k->scan);
            else note("key %s vk 0x%02X%s", down ? "down" : "up", k->vk, (k->flags & 0x1) ? " extended" : "");
            keyboard_hooks(k->vk, k->scan, down, 0x10);
        }
    }
    pthread_mutex_unlock(&lock);
    return count;
}

void *SetWindowsHookExW(int id, HookProc proc, void *module, DWORD thread) {
    int kind = id == 14 ? 0 : id == 13 ? 1 : -1;
    if (kind < 0 || thread != 0) return NULL;
    pthread_mutex_lock(&lock);
    intptr_t handle = 0;
    for (int i = 0; i < 4 && !handle; i++)
        if (!hooks[kind][i]) { hooks[kind][i] = proc; handle = (kind + 1) * 16 + i; }
    pthread_mutex_unlock(&lock);
    return (void *)handle;
}

BOOL UnhookWindowsHookEx(void *handle) {
    intptr_t h = (intptr_t)handle;
    int kind = h / 16 - 1, slot = h % 16;
    if (kind < 0 || kind > 1 || slot > 3 || !hooks[kind][slot]) return 0;
    pthread_mutex_lock(&lock);
    hooks[kind][slot] = NULL;
    pthread_mutex_unlock(&lock);
    return 1;
}

intptr_t CallNextHookEx(void *hook, int code, uintptr_t message, void *data) { return 0; }
DWORD GetCurrentThreadId(void) { return (DWORD)syscall(SYS_gettid); }
void *GetModuleHandleW(const WCHAR *name) { return (void *)1; }

BOOL PostThreadMessageW(DWORD thread, DWORD message, uintptr_t w, intptr_t l) {
    if (message != 0x12) return 0;
    pthread_mutex_lock(&lock);
    int posted = 0;
    for (int i = 0; i < 16 && !posted; i++) if (!quit_threads[i]) { quit_threads[i] = thread; posted = 1; }
    pthread_mutex_unlock(&lock);
    return posted;
}

/* Hands the hooks each line appended to FENNENEX_LOCAL_INPUT since the program's first look, as physical input. */
static void local_input(void) {
    const char *path = getenv("FENNENEX_LOCAL_INPUT");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (local_offset < 0) local_offset = file && fseek(file, 0, SEEK_END) == 0 ? ftell(file) : 0;
    if (!file) return;
    char line[128];
    if (fseek(file, local_offset, SEEK_SET) == 0) {
        while (fgets(line, sizeof line, file) && strchr(line, '\n')) {
            local_offset = ftell(file);
            int x, y;
            unsigned vk;
            pthread_mutex_lock(&lock);
            if (sscanf(line, "move %d %d", &x, &y) == 2) { cursor = (POINT){ x, y }; mouse_hooks(0x200, 0, 0); }
            else if (sscanf(line, "down %d %d", &x, &y) == 2) { cursor = (POINT){ x, y }; mouse_hooks(0x201, 0, 0); }
            else if (sscanf(line, "up %d %d", &x, &y) == 2) { cursor = (POINT){ x, y }; mouse_hooks(0x202, 0, 0); }
            else if (sscanf(line, "key %u", &vk) == 1) { keyboard_hooks(vk, 0, 1, 0); keyboard_hooks(vk, 0, 0, 0); }
            pthread_mutex_unlock(&lock);
        }
    }
    fclose(file);
}

typedef struct { void *window; DWORD message; uintptr_t w; intptr_t l; DWORD time; POINT point; DWORD extra; } Message;

int GetMessageW(Message *message, void *window, DWORD min, DWORD max) {
    long self = syscall(SYS_gettid);
    for (;;) {
        pthread_mutex_lock(&lock);
        for (int i = 0; i < 16; i++) {
            if (quit_threads[i] == self) {
                quit_threads[i] = 0;
                pthread_mutex_unlock(&lock);
                memset(message, 0, sizeof *message);
                message->message = 0x12;
                return 0;
            }
        }
        pthread_mutex_unlock(&lock);
        local_input();
        usleep(10000);
    }
}

BOOL PeekMessageW(Message *message, void *window, DWORD min, DWORD max, DWORD remove) { return 0; }
intptr_t DispatchMessageW(const Message *message) { return 0; }

/* ---- user32 and kernel32: desktop and session ---- */

BOOL ProcessIdToSessionId(DWORD pid, DWORD *session) {
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    *session = 1;
    return access(path, F_OK) == 0;
}

DWORD WTSGetActiveConsoleSessionId(void) { return 1; }

/* The secure (Winlogon) desktop can't be opened by a normal process; any other can. */
void *OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access_mask) {
    pthread_mutex_lock(&lock);
    load();
    int secure = strcmp(input_desktop, "Winlogon") == 0;
    pthread_mutex_unlock(&lock);
    return secure ? NULL : (void *)1;
}

BOOL GetUserObjectInformationW(void *handle, int index, WCHAR *value, DWORD length, DWORD *needed) {
    if (index != 2 || length < 2) return 0;
    pthread_mutex_lock(&lock);
    *needed = 2 * (widen(input_desktop, value, length / 2) + 1);
    pthread_mutex_unlock(&lock);
    return 1;
}

BOOL CloseDesktop(void *handle) { return handle != NULL; }

/* ---- kernel32 and advapi32: processes, tokens, processor and memory ---- */

void *OpenProcess(DWORD access_mask, BOOL inherit, DWORD pid) {
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid && access(path, F_OK) == 0 ? (void *)(uintptr_t)pid : NULL;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
BOOL CloseHandle(void *handle) { return handle != NULL; }

BOOL OpenProcessToken(void *process, DWORD access_mask, void **token) {
    *token = process;
    return process != NULL;
}

/* TokenIntegrityLevel (25): a label pointing at a one-sub-authority mandatory-label SID. */
BOOL GetTokenInformation(void *token, int type, void *buffer, DWORD length, DWORD *needed) {
    const DWORD size = 16 + 12;
    struct stat info;
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", (DWORD)(uintptr_t)token);
    *needed = size;
    if (type != 25 || stat(path, &info) != 0 || !buffer || length < size) return 0;
    unsigned char *sid = (unsigned char *)buffer + 16;
    memset(buffer, 0, size);
    *(void **)buffer = sid;
    sid[0] = 1;
    sid[1] = 1;
    sid[7] = 16;
    uint32_t level = info.st_uid == 0 ? 0x3000 : 0x2000;
    memcpy(sid + 8, &level, 4);
    return 1;
}

unsigned char *GetSidSubAuthorityCount(unsigned char *sid) { return sid + 1; }
DWORD *GetSidSubAuthority(unsigned char *sid, DWORD index) { return (DWORD *)(sid + 8 + 4 * index); }

/* Times in 100 ns units; kernel time includes idle time, as on Windows. */
BOOL GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
    FILE *file = fopen("/proc/stat", "r");
    unsigned long long v[8] = { 0 };
    int read = file ? fscanf(file, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
        &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]) : 0;
    if (file) fclose(file);
    if (read < 4) return 0;
    uint64_t tick = 10000000ULL / sysconf(_SC_CLK_TCK);
    *idle = (v[3] + v[4]) * tick;
    *kernel = (v[2] + v[3] + v[4] + v[5] + v[6] + v[7]) * tick;
    *user = (v[0] + v[1]) * tick;
    return 1;
}

typedef struct { DWORD length, load; uint64_t total, available, total_page, available_page, total_virtual, available_virtual, extended; } MemoryStatus;

BOOL GlobalMemoryStatusEx(MemoryStatus *status) {
    FILE *file = fopen("/proc/meminfo", "r");
    if (!file) return 0;
    char name[64];
    unsigned long long kib, total = 0, available = 0, swap = 0, swap_free = 0;
    while (fscanf(file, "%63s %llu kB", name, &kib) == 2) {
        if (!strcmp(name, "MemTotal:")) total = kib;
        else if (!strcmp(name, "MemAvailable:")) available = kib;
        else if (!strcmp(name, "SwapTotal:")) swap = kib;
        else if (!strcmp(name, "SwapFree:")) swap_free = kib;
    }
    fclose(file);
    if (!total) return 0;
    status->total = total * 1024;
    status->available = available * 1024;
    status->total_page = (total + swap) * 1024;
    status->available_page = (available + swap_free) * 1024;
    status->total_virtual = status->available_virtual = 1ULL << 47;
    status->extended = 0;
    status->load = (DWORD)(100 * (total - available) / total);
    return 1;
}

/* ---- pdh and dxgi: graphics cards and engine load from the desktop file ---- */

/* A query holds the engine lines as they were at its last collection; its counter handle is itself. */
typedef struct { int collected, count; Engine items[MAX_ENGINES]; } Query;
typedef struct { WCHAR *name; DWORD status; double value; } CounterItem;

DWORD PdhOpenQueryW(const WCHAR *source, uintptr_t data, void **query) {
    *query = calloc(1, sizeof(Query));
    return *query ? 0 : 0x800007D5; /* PDH_NO_DATA */
}

DWORD PdhAddEnglishCounterW(void *query, const WCHAR *path, uintptr_t data, void **counter) {
    char name[128];
    narrow(path, name, sizeof name);
    pthread_mutex_lock(&lock);
    load();
    int found = adapter_count > 0 && strcmp(name, "\\GPU Engine(*)\\Utilization Percentage") == 0;
    pthread_mutex_unlock(&lock);
    *counter = found ? query : NULL;
    return found ? 0 : 0xC0000BB8; /* PDH_CSTATUS_NO_OBJECT */
}

DWORD PdhCollectQueryData(void *handle) {
    Query *query = handle;
    if (!query) return 0xC0000BBC; /* PDH_INVALID_HANDLE */
    pthread_mutex_lock(&lock);
    load();
    query->count = engine_count;
    memcpy(query->items, engines, sizeof engines);
    query->collected = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Without a buffer, or with one too small, tells the size needed; the names follow the items. */
DWORD PdhGetFormattedCounterArrayW(void *counter, DWORD format, DWORD *bytes, DWORD *count, void *buffer) {
    Query *query = counter;
    if (!query) return 0xC0000BBC; /* PDH_INVALID_HANDLE */
    if (!query->collected) return 0x800007D5; /* PDH_NO_DATA */
    DWORD needed = query->count * sizeof(CounterItem);
    for (int i = 0; i < query->count; i++) needed += 2 * (strlen(query->items[i].instance) + 1);
    *count = query->count;
    if (!buffer || *bytes < needed) { *bytes = needed; return 0x800007D2; /* PDH_MORE_DATA */ }
    CounterItem *items = buffer;
    WCHAR *names = (WCHAR *)(items + query->count);
    for (int i = 0; i < query->count; i++) {
        items[i] = (CounterItem){ names, 0, query->items[i].percent };
        names += widen(query->items[i].instance, names, 128) + 1;
    }
    *bytes = needed;
    return 0;
}

DWORD PdhCloseQuery(void *query) { free(query); return 0; }

/* COM objects: a function table pointer first. Factory slot 12 enumerates, adapter slot 10 describes. */
typedef struct { void **table; Adapter adapter; } Object;
typedef struct { WCHAR name[128]; DWORD vendor, device, subsystem, revision; size_t video, system, shared; DWORD luid_low; int32_t luid_high; DWORD flags; } AdapterDescription;

static DWORD release(Object *object) { free(object); return 0; }

static int describe(Object *object, AdapterDescription *description) {
    memset(description, 0, sizeof *description);
    widen(object->adapter.name, description->name, 128);
    description->luid_low = object->adapter.luid_low;
    description->luid_high = (int32_t)object->adapter.luid_high;
    description->flags = object->adapter.flags;
    return 0;
}

static void *adapter_table[11] = { NULL, NULL, (void *)release, [10] = (void *)describe };

static int enumerate(Object *factory, DWORD index, Object **adapter) {
    pthread_mutex_lock(&lock);
    load();
    Object *object = index < (DWORD)adapter_count ? malloc(sizeof(Object)) : NULL;
    if (object) *object = (Object){ adapter_table, adapters[index] };
    pthread_mutex_unlock(&lock);
    *adapter = object;
    return object ? 0 : (int)0x887A0002; /* DXGI_ERROR_NOT_FOUND */
}

static void *factory_table[13] = { NULL, NULL, (void *)release, [12] = (void *)enumerate };

int CreateDXGIFactory1(void *iid, void **factory) {
    Object *object = calloc(1, sizeof(Object));
    if (object) object->table = factory_table;
    *factory = object;
    return object ? 0 : (int)0x8007000E; /* E_OUTOFMEMORY */
}
