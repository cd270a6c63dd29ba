/*
 * Stand-in for user32's ReleaseCapture and SendMessage, which on Windows hand a drag to the window
 * manager's own move and resize loop. Built to libuser32.so for Mono on Linux: ReleaseCapture
 * returns true, and SendMessage writes the message and wParam to standard error and returns true.
 */
#include <stdio.h>

int ReleaseCapture(void)
{
    return 1;
}

int SendMessage(void *hwnd, int msg, int wParam, int lParam)
{
    fprintf(stderr, "SendMessage 0x%04X %d\n", msg, wParam);
    (void)hwnd; (void)lParam;
    return 1;
}
