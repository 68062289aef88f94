/* Stand-in for the four user32 calls of 002_part/src/Native.cs: a desktop with no windows.
   Build: gcc -shared -fPIC -o libuser32.so user32.c (beside tallyplug-setup.exe or on
   LD_LIBRARY_PATH). */
#include <stdint.h>

typedef int (*enum_proc)(void *hwnd, void *lparam);

int EnumWindows(enum_proc callback, void *lparam) { (void)callback; (void)lparam; return 1; }
int IsWindowVisible(void *hwnd) { (void)hwnd; return 0; }
int GetWindowText(void *hwnd, uint16_t *text, int max) { (void)hwnd; if (max > 0) text[0] = 0; return 0; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) { (void)hwnd; if (pid) *pid = 0; return 0; }
