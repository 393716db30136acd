/* Stand-in for the Windows keyboard/mouse device (User32.dll) under Mono: the build compiles it to
 * libUser32.so beside the exe, where DllImport("User32.dll") finds it. It keeps the key table
 * (256 bytes: bit 0x80 pressed, bit 0x01 toggled) and the cursor in memory, answers from them,
 * and prints each event to stderr. Only the calls the engine makes, with the signatures it declares. */
#include <stdio.h>

typedef struct { int x, y; } POINT;

static unsigned char keys[256];
static POINT cursor;

/* As Windows: the first down of a key flips its toggle bit; down sets, up clears the pressed bit. */
static void set_key(int vk, int down)
{
    if (down) {
        if (!(keys[vk] & 0x80)) keys[vk] ^= 1;
        keys[vk] |= 0x80;
    } else
        keys[vk] &= 0x7F;
}

#define KEYEVENTF_KEYUP 2

void keybd_event(unsigned char vk, unsigned char scan, unsigned int flags, unsigned int extra)
{
    set_key(vk, !(flags & KEYEVENTF_KEYUP));
    fprintf(stderr, "User32: key %u %s\n", vk, flags & KEYEVENTF_KEYUP ? "up" : "down");
}

/* Button flags (the callers send no moves): LEFTDOWN 0x02, LEFTUP 0x04, RIGHTDOWN 0x08, RIGHTUP 0x10,
 * MIDDLEDOWN 0x20, MIDDLEUP 0x40; the buttons are VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4. */
void mouse_event(unsigned int flags, unsigned int dx, unsigned int dy, unsigned int data, unsigned int extra)
{
    static const struct { unsigned int flag; int vk; int down; const char *name; } ev[] = {
        {0x02, 1, 1, "left down"}, {0x04, 1, 0, "left up"}, {0x08, 2, 1, "right down"},
        {0x10, 2, 0, "right up"}, {0x20, 4, 1, "middle down"}, {0x40, 4, 0, "middle up"}};
    for (int i = 0; i < 6; i++)
        if (flags & ev[i].flag) {
            set_key(ev[i].vk, ev[i].down);
            fprintf(stderr, "User32: mouse %s at %d %d\n", ev[i].name, cursor.x, cursor.y);
        }
}

int SetCursorPos(int x, int y)
{
    cursor.x = x;
    cursor.y = y;
    fprintf(stderr, "User32: cursor to %d %d\n", x, y);
    return 1;
}

void GetCursorPos(POINT *p)
{
    *p = cursor;
}

/* Declared both as byte(byte) and as short(int): the pressed bit is the sign, as on Windows, so
 * the low byte holds 0x80 and the short 0x8000; only the low byte of the argument is read. */
short GetKeyState(int vk)
{
    return (signed char)keys[vk & 0xFF];
}
