/* Stand-in for Windows' user32.dll: the input calls SonsVR's Win32Input makes (SendInput,
   GetForegroundWindow, ClientToScreen, SetCursorPos). Keeps the state they produce, prints one
   line per event and exports readers for the engine stand-in's Keyboard/Mouse. */
#include <stdint.h>
#include <stdio.h>

/* Windows x64 layouts (LONG/DWORD are 32-bit, ULONG_PTR pointer-sized). */
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int32_t x, y; } POINT;

enum { INPUT_MOUSE = 0, INPUT_KEYBOARD = 1 };
enum { KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_SCANCODE = 8 };
enum { MOVE = 0x1, LEFTDOWN = 0x2, LEFTUP = 0x4, RIGHTDOWN = 0x8, RIGHTUP = 0x10, WHEEL = 0x800, ABSOLUTE = 0x8000 };
#define WHEEL_DELTA 120
#define GAME_WINDOW ((void *)0x10010)

/* Per scan code (extended keys at 0x100 + code): down now, presses and releases so far. */
static struct { int down, presses, releases; } keys[0x200], buttons[2];
static int cursor_x, cursor_y, motion_x, motion_y, wheel, screen_w = 1920, screen_h = 1080;

static int clamp(int v, int hi) { return v < 0 ? 0 : v >= hi ? hi - 1 : v; }

static void key(int scan, int down)
{
    scan &= 0x1FF;
    printf("user32: key 0x%02X %s\n", scan, down ? "down" : "up");
    fflush(stdout);
    if (down) { if (!keys[scan].down) keys[scan].presses++; }  /* auto-repeat is not a new press */
    else if (keys[scan].down) keys[scan].releases++;
    keys[scan].down = down;
}

static void button(int b, int down)
{
    printf("user32: mouse %s %s\n", b ? "right" : "left", down ? "down" : "up");
    fflush(stdout);
    if (down) { if (!buttons[b].down) buttons[b].presses++; }
    else if (buttons[b].down) buttons[b].releases++;
    buttons[b].down = down;
}

static void mouse(const MOUSEINPUT *m)
{
    if ((m->dwFlags & MOVE) && !(m->dwFlags & ABSOLUTE))
    {
        printf("user32: move %d %d\n", m->dx, m->dy);
        motion_x += m->dx; motion_y += m->dy;
        /* Relative motion moves the cursor too (no acceleration), kept on the screen. */
        cursor_x = clamp(cursor_x + m->dx, screen_w);
        cursor_y = clamp(cursor_y + m->dy, screen_h);
    }
    if (m->dwFlags & LEFTDOWN) button(0, 1);
    if (m->dwFlags & LEFTUP) button(0, 0);
    if (m->dwFlags & RIGHTDOWN) button(1, 1);
    if (m->dwFlags & RIGHTUP) button(1, 0);
    if (m->dwFlags & WHEEL)
    {
        wheel += (int32_t)m->mouseData;
        printf("user32: wheel %d\n", (int32_t)m->mouseData / WHEEL_DELTA);
    }
    fflush(stdout);
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;  /* Windows rejects a wrong cbSize */
    for (uint32_t i = 0; i < count; i++)
    {
        const INPUT *in = &inputs[i];
        if (in->type == INPUT_MOUSE) mouse(&in->u.mi);
        else if (in->type == INPUT_KEYBOARD && (in->u.ki.dwFlags & KEYEVENTF_SCANCODE))
            key(in->u.ki.wScan | (in->u.ki.dwFlags & KEYEVENTF_EXTENDEDKEY ? 0x100 : 0),
                !(in->u.ki.dwFlags & KEYEVENTF_KEYUP));
    }
    return count;
}

void *GetForegroundWindow(void) { return GAME_WINDOW; }

/* The game window's client area starts at the screen's origin. */
int ClientToScreen(void *hwnd, POINT *p) { return hwnd == GAME_WINDOW && p != NULL; }

int SetCursorPos(int x, int y)
{
    cursor_x = clamp(x, screen_w);
    cursor_y = clamp(y, screen_h);
    printf("user32: cursor %d %d\n", cursor_x, cursor_y);
    fflush(stdout);
    return 1;
}

/* Readers and controls for the engine stand-in (not part of user32). */
int user32_key(int scan, int *presses, int *releases)
{
    scan &= 0x1FF;
    *presses = keys[scan].presses; *releases = keys[scan].releases;
    return keys[scan].down;
}

int user32_button(int b, int *presses, int *releases)
{
    b = b ? 1 : 0;
    *presses = buttons[b].presses; *releases = buttons[b].releases;
    return buttons[b].down;
}

/* Cursor in client pixels (y down from the top), motion and wheel totals so far. */
void user32_mouse(int *x, int *y, int *dx, int *dy, int *wheel_total)
{
    *x = cursor_x; *y = cursor_y; *dx = motion_x; *dy = motion_y; *wheel_total = wheel;
}

void user32_screen(int w, int h) { if (w > 0 && h > 0) { screen_w = w; screen_h = h; } }

/* A key typed on the physical keyboard (the host's part). */
void user32_type_key(int scan, int down) { key(scan, down); }
