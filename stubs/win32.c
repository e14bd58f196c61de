/* Stand-in for the Windows DLLs that Program.cs imports (user32, kernel32, wtsapi32), built as
   libuser32.so, libkernel32.so and libwtsapi32.so beside the exe, where Mono finds them. There
   is no Windows session here: locking prints a line, and the foreground window is only what was
   last brought to the front. */
#include <stdint.h>
#include <stdio.h>

static void *foreground;

int LockWorkStation(void)
{
    printf("LockWorkStation: the session is locked\n");
    fflush(stdout);
    return 1;
}

int AttachConsole(int pid) { return 1; }

int SetWindowPos(void *hWnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

int SetForegroundWindow(void *hWnd) { foreground = hWnd; return 1; }

void *GetForegroundWindow(void) { return foreground; }

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) { }

int WTSRegisterSessionNotification(void *hWnd, int flags) { return 1; }
