/*
 * Stand-in for Windows' input devices (keyboard, mouse, XInput pads, WinMM joysticks) and for the
 * user32, xinput1_4/xinput9_1_0, winmm and kernel32 functions the program calls on them. Mono maps
 * those DLL names to this library (<dllmap> in 002_BrivaNix/app.config). It exports, with the
 * Windows signatures, only the functions the program declares on its input paths:
 *   user32:   SetWindowsHookExA/W, UnhookWindowsHookEx, CallNextHookEx, SendInput, MapVirtualKeyA/W,
 *             GetAsyncKeyState, GetKeyState, GetKeyboardLayout, GetForegroundWindow,
 *             WindowFromPoint, GetWindowThreadProcessId, GetClipboardSequenceNumber
 *   xinput:   XInputGetState          winmm: joyGetNumDevs, joyGetDevCapsW, joyGetPosEx
 *   kernel32: GetModuleHandleW
 *
 * Devices. "Physical" input comes as text lines, one event a line:
 *   down A | up A                      key by its System.Windows.Forms.Keys name, or 0x41
 *   mouse down Left | mouse up X2      Left, Right, Middle, X1, X2;  mouse move 100 200
 *   pad 0 buttons=A+LB lt=255 rx=-32768     XInput slot 0-3, full state; pad 0 off
 *   joy 0 buttons=1+3 pov=9000 x=0          WinMM joystick 0-15, full state; joy 0 off
 *   focus self | focus other          whether the foreground window / window under the pointer
 *                                     belongs to this process (default: another process)
 *   layout 0x04110411 | clipboard | sleep 100   keyboard layout, clipboard change, pause (file)
 * Lines come from winput_feed() (tests, through P/Invoke) or from the file or FIFO named by
 * WINPUT_INPUT, read by a thread started on the first hook, pad or joystick call.
 *
 * Hooks. Key and mouse events go to the installed WH_KEYBOARD_LL / WH_MOUSE_LL procedures, newest
 * first, until one returns nonzero (swallowed). They are called synchronously on the thread that
 * feeds or sends the event, so no message loop is needed; events sent from inside a hook procedure
 * are queued and delivered after the current one, as on Windows. Key state (GetAsyncKeyState /
 * GetKeyState) changes only for events no hook swallowed. SendInput marks its events injected
 * (LLKHF_INJECTED / LLMHF_INJECTED) with their dwExtraInfo, and appends each as a line in the same
 * grammar ("down ControlKey", "mouse up Left") to the output record: winput_output() returns it,
 * and the file named by WINPUT_OUTPUT gets the same lines.
 *
 * Build: gcc -shared -fPIC -O2 -pthread -o libwinput.so winput.c
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef intptr_t (*HookProc)(int code, uintptr_t wparam, void *lparam);

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KbdHook;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseHook;
typedef struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } MouseInput;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } KeybdInput;
typedef struct { uint32_t type; union { MouseInput mi; KeybdInput ki; } u; } Input;
typedef struct { uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } Gamepad;
typedef struct { uint32_t packet; Gamepad pad; } XState;
typedef struct { uint32_t size, flags, x, y, z, r, u, v, buttons, number, pov, res1, res2; } JoyInfoEx;
typedef struct {
    uint16_t mid, pid; uint16_t name[32];
    uint32_t xmin, xmax, ymin, ymax, zmin, zmax, nbuttons, pmin, pmax;
    uint32_t rmin, rmax, umin, umax, vmin, vmax, caps, maxaxes, naxes, maxbuttons;
    uint16_t regkey[32], oem[260];
} JoyCaps;

/* One key or mouse event on its way to the hooks: msg is the WM_ code. */
typedef struct { int mouse; uint32_t msg; KbdHook k; MouseHook m; } Event;

#define SELF_HWND ((void *)0x10010)
#define OTHER_HWND ((void *)0x20020)
#define NJOY 16

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { intptr_t handle; int id; HookProc proc; } hooks[16];
static int nhooks;
static intptr_t next_hook = 0x4800;
static Event queue[256];
static int qhead, qtail;
static int dispatching;
static uint8_t down[256], toggled[256];
static int32_t mouse_x, mouse_y;
static int focus_self;
static uint32_t layout = 0x04090409, clip_seq = 1;
static struct { int on; XState s; } pads[4];
static struct { int on; JoyInfoEx j; } joys[NJOY];
static char *out; static size_t out_len, out_cap;
static FILE *out_file;

/* Keys names (System.Windows.Forms.Keys) for the codes the ranges below leave out; the first
 * name of a code is the one written to the output record. */
static const struct { const char *name; int vk; } names[] = {
    {"LButton",1},{"RButton",2},{"Cancel",3},{"MButton",4},{"XButton1",5},{"XButton2",6},
    {"Back",8},{"Tab",9},{"Clear",0x0C},{"Enter",0x0D},{"Return",0x0D},{"ShiftKey",0x10},
    {"Shift",0x10},{"ControlKey",0x11},{"Control",0x11},{"Ctrl",0x11},{"Menu",0x12},{"Alt",0x12},
    {"Pause",0x13},{"CapsLock",0x14},{"Capital",0x14},{"KanaMode",0x15},{"HangulMode",0x15},
    {"JunjaMode",0x17},{"FinalMode",0x18},{"KanjiMode",0x19},{"HanjaMode",0x19},{"Escape",0x1B},
    {"Esc",0x1B},{"IMEConvert",0x1C},{"IMENonconvert",0x1D},{"IMEAccept",0x1E},
    {"IMEModeChange",0x1F},{"Space",0x20},{"PageUp",0x21},{"Prior",0x21},{"PageDown",0x22},
    {"Next",0x22},{"End",0x23},{"Home",0x24},{"Left",0x25},{"Up",0x26},{"Right",0x27},
    {"Down",0x28},{"Select",0x29},{"Print",0x2A},{"Execute",0x2B},{"PrintScreen",0x2C},
    {"Snapshot",0x2C},{"Insert",0x2D},{"Delete",0x2E},{"Help",0x2F},{"LWin",0x5B},{"RWin",0x5C},
    {"Apps",0x5D},{"Sleep",0x5F},{"Multiply",0x6A},{"Add",0x6B},{"Separator",0x6C},
    {"Subtract",0x6D},{"Decimal",0x6E},{"Divide",0x6F},{"NumLock",0x90},{"Scroll",0x91},
    {"LShiftKey",0xA0},{"RShiftKey",0xA1},{"LControlKey",0xA2},{"RControlKey",0xA3},
    {"LMenu",0xA4},{"RMenu",0xA5},{"VolumeMute",0xAD},{"VolumeDown",0xAE},{"VolumeUp",0xAF},
    {"MediaNextTrack",0xB0},{"MediaPreviousTrack",0xB1},{"MediaStop",0xB2},
    {"MediaPlayPause",0xB3},{"OemSemicolon",0xBA},{"Oemplus",0xBB},{"Oemcomma",0xBC},
    {"OemMinus",0xBD},{"OemPeriod",0xBE},{"OemQuestion",0xBF},{"Oemtilde",0xC0},
    {"OemOpenBrackets",0xDB},{"OemPipe",0xDC},{"OemCloseBrackets",0xDD},{"OemQuotes",0xDE},
    {"Oem8",0xDF},{"OemBackslash",0xE2},{"ProcessKey",0xE5},
};

/* US set-1 scan codes; ext marks the E0-prefixed keys. */
static const struct { uint8_t vk, scan, ext; } scans[] = {
    {0x1B,0x01,0},{0x31,0x02,0},{0x32,0x03,0},{0x33,0x04,0},{0x34,0x05,0},{0x35,0x06,0},
    {0x36,0x07,0},{0x37,0x08,0},{0x38,0x09,0},{0x39,0x0A,0},{0x30,0x0B,0},{0xBD,0x0C,0},
    {0xBB,0x0D,0},{0x08,0x0E,0},{0x09,0x0F,0},{'Q',0x10,0},{'W',0x11,0},{'E',0x12,0},
    {'R',0x13,0},{'T',0x14,0},{'Y',0x15,0},{'U',0x16,0},{'I',0x17,0},{'O',0x18,0},{'P',0x19,0},
    {0xDB,0x1A,0},{0xDD,0x1B,0},{0x0D,0x1C,0},{0xA2,0x1D,0},{0x11,0x1D,0},{'A',0x1E,0},
    {'S',0x1F,0},{'D',0x20,0},{'F',0x21,0},{'G',0x22,0},{'H',0x23,0},{'J',0x24,0},{'K',0x25,0},
    {'L',0x26,0},{0xBA,0x27,0},{0xDE,0x28,0},{0xC0,0x29,0},{0xA0,0x2A,0},{0x10,0x2A,0},
    {0xDC,0x2B,0},{'Z',0x2C,0},{'X',0x2D,0},{'C',0x2E,0},{'V',0x2F,0},{'B',0x30,0},{'N',0x31,0},
    {'M',0x32,0},{0xBC,0x33,0},{0xBE,0x34,0},{0xBF,0x35,0},{0xA1,0x36,0},{0x6A,0x37,0},
    {0xA4,0x38,0},{0x12,0x38,0},{0x20,0x39,0},{0x14,0x3A,0},{0x70,0x3B,0},{0x71,0x3C,0},
    {0x72,0x3D,0},{0x73,0x3E,0},{0x74,0x3F,0},{0x75,0x40,0},{0x76,0x41,0},{0x77,0x42,0},
    {0x78,0x43,0},{0x79,0x44,0},{0x90,0x45,1},{0x91,0x46,0},{0x67,0x47,0},{0x68,0x48,0},
    {0x69,0x49,0},{0x6D,0x4A,0},{0x64,0x4B,0},{0x65,0x4C,0},{0x66,0x4D,0},{0x6B,0x4E,0},
    {0x61,0x4F,0},{0x62,0x50,0},{0x63,0x51,0},{0x60,0x52,0},{0x6E,0x53,0},{0xE2,0x56,0},
    {0x7A,0x57,0},{0x7B,0x58,0},{0xA3,0x1D,1},{0xA5,0x38,1},{0x6F,0x35,1},{0x2C,0x37,1},
    {0x24,0x47,1},{0x26,0x48,1},{0x21,0x49,1},{0x25,0x4B,1},{0x27,0x4D,1},{0x23,0x4F,1},
    {0x28,0x50,1},{0x22,0x51,1},{0x2D,0x52,1},{0x2E,0x53,1},{0x5B,0x5B,1},{0x5C,0x5C,1},
    {0x5D,0x5D,1},
};

static const char *pad_names[16] = {"Up","Down","Left","Right","Start","Back","LS","RS",
                                    "LB","RB",NULL,NULL,"A","B","X","Y"};

static uint32_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

static int vk_to_scan(int vk, int *ext)
{
    for (size_t i = 0; i < sizeof scans / sizeof *scans; i++)
        if (scans[i].vk == vk) { if (ext) *ext = scans[i].ext; return scans[i].scan; }
    if (ext) *ext = 0;
    return 0;
}

/* specific: left/right modifier codes (as the hooks see them) instead of the generic ones. */
static int scan_to_vk(int scan, int ext, int specific)
{
    for (size_t i = 0; i < sizeof scans / sizeof *scans; i++) {
        int vk = scans[i].vk;
        if (scans[i].scan != scan || scans[i].ext != ext) continue;
        if (specific ? (vk >= 0x10 && vk <= 0x12) : (vk >= 0xA0 && vk <= 0xA5)) continue;
        return vk;
    }
    return 0;
}

static int parse_key(const char *s)
{
    size_t n = strlen(s);
    if (n == 0) return -1;
    if (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) return (int)strtol(s, NULL, 16) & 0xFF;
    if (n == 1 && isalnum((unsigned char)s[0])) return toupper((unsigned char)s[0]);
    if (n == 2 && (s[0] == 'D' || s[0] == 'd') && isdigit((unsigned char)s[1])) return s[1];
    if ((s[0] == 'F' || s[0] == 'f') && isdigit((unsigned char)s[1])) {
        int f = atoi(s + 1);
        if (f >= 1 && f <= 24) return 0x6F + f;
    }
    if (!strncasecmp(s, "NumPad", 6) && isdigit((unsigned char)s[6]) && !s[7]) return 0x60 + s[6] - '0';
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (!strcasecmp(s, names[i].name)) return names[i].vk;
    return -1;
}

static void key_name(int vk, char *buf)
{
    if ((vk >= 'A' && vk <= 'Z')) { sprintf(buf, "%c", vk); return; }
    if (vk >= '0' && vk <= '9') { sprintf(buf, "D%c", vk); return; }
    if (vk >= 0x70 && vk <= 0x87) { sprintf(buf, "F%d", vk - 0x6F); return; }
    if (vk >= 0x60 && vk <= 0x69) { sprintf(buf, "NumPad%d", vk - 0x60); return; }
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (names[i].vk == vk) { strcpy(buf, names[i].name); return; }
    sprintf(buf, "0x%02X", vk);
}

static void record(const char *line)
{
    size_t n = strlen(line);
    if (out_len + n + 2 > out_cap) {
        out_cap = (out_len + n + 2) * 2;
        out = realloc(out, out_cap);
    }
    memcpy(out + out_len, line, n);
    out_len += n;
    out[out_len++] = '\n';
    out[out_len] = 0;
    const char *path = getenv("WINPUT_OUTPUT");
    if (path && *path && !out_file) out_file = fopen(path, "a");
    if (out_file) { fprintf(out_file, "%s\n", line); fflush(out_file); }
}

static void set_key(int vk, int isdown)
{
    if (isdown && !down[vk]) toggled[vk] ^= 1;
    down[vk] = (uint8_t)isdown;
    /* The generic Shift/Ctrl/Alt codes follow their left and right keys, and set the left one. */
    if (vk >= 0xA0 && vk <= 0xA5) {
        int base = vk & ~1;
        down[0x10 + (vk - 0xA0) / 2] = down[base] | down[base + 1];
    } else if (vk >= 0x10 && vk <= 0x12) {
        down[0xA0 + (vk - 0x10) * 2] = (uint8_t)isdown;
    }
}

static void apply(const Event *e)
{
    if (!e->mouse) { set_key(e->k.vk & 0xFF, !(e->k.flags & 0x80)); return; }
    static const uint32_t msgs[] = {0x201, 0x202, 0x204, 0x205, 0x207, 0x208, 0x20B, 0x20C};
    static const int vks[] = {1, 1, 2, 2, 4, 4, 5, 5};
    for (int i = 0; i < 8; i++)
        if (e->msg == msgs[i]) {
            int vk = vks[i] == 5 && (e->m.data >> 16) == 2 ? 6 : vks[i];
            set_key(vk, !(i & 1));
        }
    mouse_x = e->m.x;
    mouse_y = e->m.y;
}

/* Runs the hook chain for every queued event; returns 1 when the first event was swallowed.
 * Called with the lock held; the lock is released around each hook procedure. */
static int drain(void)
{
    int first = 1, swallowed_first = 0;
    if (dispatching) return 0;
    dispatching = 1;
    while (qhead != qtail) {
        Event e = queue[qhead];
        qhead = (qhead + 1) % 256;
        int kind = e.mouse ? 14 : 13, swallowed = 0;
        for (int i = nhooks - 1; i >= 0 && !swallowed; i--) {
            if (hooks[i].id != kind) continue;
            HookProc proc = hooks[i].proc;
            pthread_mutex_unlock(&lock);
            swallowed = proc(0, e.msg, e.mouse ? (void *)&e.m : (void *)&e.k) != 0;
            pthread_mutex_lock(&lock);
        }
        if (!swallowed) apply(&e);
        if (first) swallowed_first = swallowed;
        first = 0;
    }
    dispatching = 0;
    return swallowed_first;
}

static void enqueue(const Event *e)
{
    if ((qtail + 1) % 256 == qhead) return;
    queue[qtail] = *e;
    qtail = (qtail + 1) % 256;
}

static void key_event(int vk, int scan, int ext, int up, int injected, uintptr_t extra)
{
    Event e = {0};
    int alt = down[0x12] || ((vk == 0x12 || vk == 0xA4 || vk == 0xA5) && !up);
    e.k.vk = (uint32_t)vk;
    e.k.scan = (uint32_t)scan;
    e.k.flags = (ext ? 0x01 : 0) | (injected ? 0x10 : 0) | (alt ? 0x20 : 0) | (up ? 0x80 : 0);
    e.k.time = now_ms();
    e.k.extra = extra;
    e.msg = ((alt && !down[0x11]) || vk == 0x79) ? (up ? 0x105 : 0x104) : (up ? 0x101 : 0x100);
    enqueue(&e);
}

static void mouse_event(uint32_t msg, uint32_t data, int injected, uintptr_t extra)
{
    Event e = {0};
    e.mouse = 1;
    e.msg = msg;
    e.m.x = mouse_x;
    e.m.y = mouse_y;
    e.m.data = data;
    e.m.flags = injected ? 0x01 : 0;
    e.m.time = now_ms();
    e.m.extra = extra;
    enqueue(&e);
}

static int parse_button(const char *s, uint32_t *msg, uint32_t *data)
{
    static const char *btn[] = {"Left", "Right", "Middle", "X1", "X2"};
    static const char *alt[] = {"LButton", "RButton", "MButton", "XButton1", "XButton2"};
    static const uint32_t msgs[] = {0x201, 0x204, 0x207, 0x20B, 0x20B};
    for (int i = 0; i < 5; i++)
        if (!strcasecmp(s, btn[i]) || !strcasecmp(s, alt[i])) {
            *msg = msgs[i];
            *data = i >= 3 ? (uint32_t)(i - 2) << 16 : 0;
            return 1;
        }
    return 0;
}

/* Reads "name=value" words after a pad or joy line's slot into the device state. */
static int device_line(char *rest, int is_pad, int slot)
{
    XState xs = {0};
    JoyInfoEx j = {.size = sizeof(JoyInfoEx), .x = 32768, .y = 32768, .z = 32768, .r = 32768,
                   .u = 32768, .v = 32768, .pov = 0xFFFF};
    int on = 1;
    char *save;
    for (char *w = strtok_r(rest, " \t", &save); w; w = strtok_r(NULL, " \t", &save)) {
        char *eq = strchr(w, '=');
        if (!strcasecmp(w, "off")) { on = 0; continue; }
        if (!eq) return -1;
        *eq++ = 0;
        if (!strcasecmp(w, "buttons")) {
            for (char *b = strtok_r(eq, "+", &eq); b; b = strtok_r(NULL, "+", &eq)) {
                int bit = -1;
                if (is_pad)
                    for (int i = 0; i < 16; i++)
                        if (pad_names[i] && (!strcasecmp(b, pad_names[i]) ||
                            (!strncasecmp(b, "DPad", 4) && !strcasecmp(b + 4, pad_names[i])))) bit = i;
                if (!is_pad) bit = atoi(b) - 1;
                if (bit < 0 || bit > 31) return -1;
                if (is_pad) xs.pad.buttons |= (uint16_t)(1u << bit); else j.buttons |= 1u << bit;
            }
            continue;
        }
        long v = strtol(eq, NULL, 0);
        if (is_pad) {
            if (!strcasecmp(w, "lt")) xs.pad.lt = (uint8_t)v;
            else if (!strcasecmp(w, "rt")) xs.pad.rt = (uint8_t)v;
            else if (!strcasecmp(w, "lx")) xs.pad.lx = (int16_t)v;
            else if (!strcasecmp(w, "ly")) xs.pad.ly = (int16_t)v;
            else if (!strcasecmp(w, "rx")) xs.pad.rx = (int16_t)v;
            else if (!strcasecmp(w, "ry")) xs.pad.ry = (int16_t)v;
            else return -1;
        } else {
            uint32_t *f = !strcasecmp(w, "x") ? &j.x : !strcasecmp(w, "y") ? &j.y :
                          !strcasecmp(w, "z") ? &j.z : !strcasecmp(w, "r") ? &j.r :
                          !strcasecmp(w, "u") ? &j.u : !strcasecmp(w, "v") ? &j.v :
                          !strcasecmp(w, "pov") ? &j.pov : NULL;
            if (!f) return -1;
            *f = (uint32_t)v;
        }
    }
    if (is_pad) {
        xs.packet = pads[slot].s.packet + 1;
        pads[slot].on = on;
        pads[slot].s = xs;
    } else {
        joys[slot].on = on;
        joys[slot].j = j;
    }
    return 0;
}

/* Feeds one physical input line. Returns 1 when a hook swallowed the event, 0 otherwise, and -1
 * for a line it cannot read. */
EXPORT int winput_feed(const char *text)
{
    char line[512], *w[4] = {0};
    int n = 0, result = 0;
    snprintf(line, sizeof line, "%s", text);
    line[strcspn(line, "\r\n#")] = 0;
    char *save, *rest = NULL;
    for (char *t = strtok_r(line, " \t", &save); t && n < 4; t = strtok_r(NULL, " \t", &save)) {
        w[n++] = t;
        if (n == 2) { rest = save; break; }
    }
    if (n == 0) return 0;
    pthread_mutex_lock(&lock);
    int vk, slot = w[1] ? atoi(w[1]) : -1;
    uint32_t msg, data;
    if ((!strcasecmp(w[0], "down") || !strcasecmp(w[0], "up")) && w[1] && (vk = parse_key(w[1])) > 0) {
        int ext, up = w[0][0] == 'u' || w[0][0] == 'U';
        int scan = vk_to_scan(vk, &ext);
        key_event(vk, scan, ext, up, 0, 0);
        result = drain();
    } else if (!strcasecmp(w[0], "mouse") && w[1]) {
        char *a = strtok_r(rest, " \t", &save), *b = a ? strtok_r(NULL, " \t", &save) : NULL;
        if (!strcasecmp(w[1], "move") && a && b) {
            mouse_x = atoi(a);
            mouse_y = atoi(b);
            mouse_event(0x200, 0, 0, 0);
            result = drain();
        } else if ((!strcasecmp(w[1], "down") || !strcasecmp(w[1], "up")) && a && parse_button(a, &msg, &data)) {
            mouse_event(w[1][0] == 'd' || w[1][0] == 'D' ? msg : msg + 1, data, 0, 0);
            result = drain();
        } else result = -1;
    } else if (!strcasecmp(w[0], "pad") && slot >= 0 && slot < 4 && w[1]) {
        result = device_line(rest ? rest : (char *)"", 1, slot);
    } else if (!strcasecmp(w[0], "joy") && slot >= 0 && slot < NJOY && w[1]) {
        result = device_line(rest ? rest : (char *)"", 0, slot);
    } else if (!strcasecmp(w[0], "focus") && w[1]) {
        focus_self = !strcasecmp(w[1], "self");
    } else if (!strcasecmp(w[0], "layout") && w[1]) {
        layout = (uint32_t)strtoul(w[1], NULL, 16);
    } else if (!strcasecmp(w[0], "clipboard")) {
        clip_seq++;
    } else if (!strcasecmp(w[0], "sleep") && w[1]) {
        pthread_mutex_unlock(&lock);
        usleep((useconds_t)atoi(w[1]) * 1000);
        return 0;
    } else {
        result = -1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Copies the output record (one line per injected event since the last call) into buf and
 * clears it. Returns its length; when buf cannot hold it, nothing is copied or cleared. */
EXPORT int winput_output(char *buf, int size)
{
    pthread_mutex_lock(&lock);
    int n = (int)out_len;
    if (buf && size > n) {
        memcpy(buf, out ? out : "", (size_t)n);
        buf[n] = 0;
        out_len = 0;
    }
    pthread_mutex_unlock(&lock);
    return n;
}

static void *reader(void *path)
{
    for (;;) {
        FILE *f = fopen((const char *)path, "r");
        if (!f) return NULL;
        struct stat st;
        int fifo = fstat(fileno(f), &st) == 0 && S_ISFIFO(st.st_mode);
        char line[512];
        while (fgets(line, sizeof line, f)) winput_feed(line);
        fclose(f);
        if (!fifo) return NULL;
    }
}

static void start_reader_once(void)
{
    const char *path = getenv("WINPUT_INPUT");
    pthread_t t;
    if (path && *path && pthread_create(&t, NULL, reader, strdup(path)) == 0) pthread_detach(t);
}

static void start_reader(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, start_reader_once);
}

/* ---- user32 ---- */

EXPORT void *SetWindowsHookExW(int id, HookProc proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    if ((id != 13 && id != 14) || !proc) { errno = 87; return NULL; }
    start_reader();
    pthread_mutex_lock(&lock);
    intptr_t h = 0;
    if (nhooks < 16) {
        h = next_hook++;
        hooks[nhooks].handle = h;
        hooks[nhooks].id = id;
        hooks[nhooks++].proc = proc;
    }
    pthread_mutex_unlock(&lock);
    return (void *)h;
}

EXPORT void *SetWindowsHookExA(int id, HookProc proc, void *module, uint32_t thread)
{
    return SetWindowsHookExW(id, proc, module, thread);
}

EXPORT int UnhookWindowsHookEx(void *h)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < nhooks; i++)
        if (hooks[i].handle == (intptr_t)h) {
            memmove(&hooks[i], &hooks[i + 1], (size_t)(nhooks - i - 1) * sizeof *hooks);
            nhooks--;
            found = 1;
            break;
        }
    pthread_mutex_unlock(&lock);
    return found;
}

/* The chain is walked by the dispatcher, so passing an event on needs nothing more here. */
EXPORT intptr_t CallNextHookEx(void *h, int code, uintptr_t wparam, void *lparam)
{
    (void)h; (void)code; (void)wparam; (void)lparam;
    return 0;
}

EXPORT uint32_t SendInput(uint32_t count, const Input *inputs, int size)
{
    static const uint32_t mflags[] = {0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80, 0x100};
    static const uint32_t mmsgs[] = {0x201, 0x202, 0x204, 0x205, 0x207, 0x208, 0x20B, 0x20C};
    static const char *mnames[] = {"down Left", "up Left", "down Right", "up Right",
                                   "down Middle", "up Middle", "down X", "up X"};
    if (size != (int)sizeof(Input) || !inputs) { errno = 87; return 0; }
    pthread_mutex_lock(&lock);
    for (uint32_t i = 0; i < count; i++) {
        const Input *in = &inputs[i];
        char text[64], name[32];
        if (in->type == 1) {
            const KeybdInput *k = &in->u.ki;
            int ext = k->flags & 0x1, up = (k->flags & 0x2) != 0;
            int vk = (k->flags & 0x8) ? scan_to_vk(k->scan, ext, 1) : k->vk;
            if (!vk) continue;
            key_event(vk, k->scan, ext, up, 1, k->extra);
            key_name(vk, name);
            snprintf(text, sizeof text, "%s %s", up ? "up" : "down", name);
            record(text);
        } else if (in->type == 0) {
            const MouseInput *m = &in->u.mi;
            for (int b = 0; b < 8; b++) {
                if (!(m->flags & mflags[b])) continue;
                uint32_t data = b >= 6 ? m->data << 16 : 0;
                mouse_event(mmsgs[b], data, 1, m->extra);
                snprintf(text, sizeof text, "mouse %s%s", mnames[b], b >= 6 ? (m->data == 2 ? "2" : "1") : "");
                record(text);
            }
        }
    }
    drain();
    pthread_mutex_unlock(&lock);
    return count;
}

EXPORT uint32_t MapVirtualKeyW(uint32_t code, uint32_t type)
{
    switch (type) {
    case 0: return (uint32_t)vk_to_scan((int)code & 0xFF, NULL);
    case 1: return (uint32_t)scan_to_vk((int)code & 0xFF, 0, 0);
    case 2: return (code >= '0' && code <= '9') || (code >= 'A' && code <= 'Z') ? code : 0;
    case 3: return (uint32_t)scan_to_vk((int)code & 0xFF, (code & 0xFF00) == 0xE000, 1);
    default: return 0;
    }
}

EXPORT uint32_t MapVirtualKeyA(uint32_t code, uint32_t type) { return MapVirtualKeyW(code, type); }

EXPORT int16_t GetAsyncKeyState(int vk)
{
    return (vk & ~0xFF) ? 0 : (int16_t)(down[vk] ? 0x8000 : 0);
}

EXPORT int16_t GetKeyState(int vk)
{
    return (vk & ~0xFF) ? 0 : (int16_t)((down[vk] ? 0x8000 : 0) | toggled[vk]);
}

EXPORT void *GetKeyboardLayout(uint32_t thread)
{
    (void)thread;
    return (void *)(uintptr_t)layout;
}

/* Two windows: one of this process, and one of another (the parent process); "focus" picks
 * which is in the foreground and under the pointer. */
EXPORT void *GetForegroundWindow(void) { return focus_self ? SELF_HWND : OTHER_HWND; }

typedef struct { int32_t x, y; } Point;
EXPORT void *WindowFromPoint(Point p) { (void)p; return GetForegroundWindow(); }

EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    uint32_t id = hwnd == SELF_HWND ? (uint32_t)getpid() : hwnd == OTHER_HWND ? (uint32_t)getppid() : 0;
    if (pid) *pid = id;
    return id;
}

EXPORT uint32_t GetClipboardSequenceNumber(void) { return clip_seq; }

/* ---- kernel32 ---- */

EXPORT void *GetModuleHandleW(const uint16_t *name) { (void)name; return (void *)0x400000; }

/* ---- xinput ---- */

EXPORT uint32_t XInputGetState(uint32_t slot, XState *state)
{
    start_reader();
    if (slot > 3 || !state) return 160;            /* ERROR_BAD_ARGUMENTS */
    pthread_mutex_lock(&lock);
    int on = pads[slot].on;
    if (on) *state = pads[slot].s;
    pthread_mutex_unlock(&lock);
    return on ? 0 : 1167;                          /* ERROR_DEVICE_NOT_CONNECTED */
}

/* ---- winmm ---- */

EXPORT uint32_t joyGetNumDevs(void)
{
    start_reader();
    return NJOY;
}

EXPORT uint32_t joyGetPosEx(uint32_t id, JoyInfoEx *info)
{
    if (id >= NJOY || !info) return 165;            /* JOYERR_PARMS */
    pthread_mutex_lock(&lock);
    int on = joys[id].on;
    if (on) { uint32_t flags = info->flags; *info = joys[id].j; info->flags = flags; }
    pthread_mutex_unlock(&lock);
    return on ? 0 : 167;                           /* JOYERR_UNPLUGGED */
}

EXPORT uint32_t joyGetDevCapsW(uintptr_t id, JoyCaps *caps, uint32_t size)
{
    static const char name[] = "BrivaNix Joystick";
    if (size != sizeof(JoyCaps) || !caps) return 11; /* MMSYSERR_INVALPARAM */
    if (id >= NJOY || !joys[id].on) return 165;
    memset(caps, 0, sizeof *caps);
    for (size_t i = 0; i < sizeof name; i++) caps->name[i] = (uint16_t)name[i];
    caps->xmax = caps->ymax = caps->zmax = caps->rmax = caps->umax = caps->vmax = 65535;
    caps->nbuttons = caps->maxbuttons = 32;
    caps->naxes = caps->maxaxes = 6;
    caps->caps = 0x1F;                             /* Z, R, U, V, POV */
    caps->pmin = 10;
    caps->pmax = 1000;
    return 0;
}
