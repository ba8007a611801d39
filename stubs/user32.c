/* Stand-in for user32.dll's SendInput (Windows' own) under Mono: built as libuser32.so next to
 * NFCReaderService.exe, where Mono looks before its own mapping. Each keyboard event of the
 * INPUT array that Program.cs declares goes to the X display through XTest. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x0002
#define VK_CONTROL 0x11

typedef struct {
    uint16_t wVk;
    uint16_t wScan;
    uint32_t dwFlags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

/* Program.cs's INPUT as Mono marshals it: the 32-byte union aligned to 4, so 36 bytes with the
 * union at offset 4 (.NET on 64-bit Windows aligns it to 8: 40 bytes). */
#pragma pack(push, 4)
typedef struct {
    uint32_t type;
    union {
        KEYBDINPUT ki;
        unsigned char size[32];
    } u;
} INPUT;
#pragma pack(pop)

/* Virtual-key codes of Ctrl and of the digit and letter keys; their X keysyms. */
static KeySym keysym_of(uint16_t vk)
{
    if (vk == VK_CONTROL)
        return XK_Control_L;
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    return NoSymbol;
}

/* Returns how many events it sent; a cbSize that isn't this INPUT's is refused, as Windows does. */
uint32_t SendInput(uint32_t count, INPUT *inputs, int32_t size)
{
    if (size != (int32_t)sizeof(INPUT))
        return 0;
    Display *display = XOpenDisplay(NULL);
    if (display == NULL)
        return 0;
    uint32_t sent = 0;
    for (; sent < count && inputs[sent].type == INPUT_KEYBOARD; sent++) {
        KeySym keysym = keysym_of(inputs[sent].u.ki.wVk);
        KeyCode keycode = keysym == NoSymbol ? 0 : XKeysymToKeycode(display, keysym);
        if (keycode == 0)
            break;
        XTestFakeKeyEvent(display, keycode, !(inputs[sent].u.ki.dwFlags & KEYEVENTF_KEYUP), CurrentTime);
    }
    XFlush(display);
    XCloseDisplay(display);
    return sent;
}
