/*
 * Stand-in for the Win32 user32 functions the programs call through P/Invoke, so their own
 * interop code runs unchanged on this machine. There are no windows here: PostMessage reports
 * what it was asked to post on standard output, FindWindowEx finds no window.
 */
#include <stdio.h>
#include <stdint.h>

/* Same id for the same name in every process: a hash of the name in the range Windows gives
   registered messages (0xC000 to 0xFFFF). Names compare case-insensitively, as on Windows. */
int RegisterWindowMessage(const char *name)
{
    uint32_t h = 2166136261u;
    for (; name && *name; name++) {
        unsigned char c = (unsigned char)*name;
        if (c >= 'a' && c <= 'z') c -= 32;
        h = (h ^ c) * 16777619u;
    }
    return 0xC000 + (int)(h % 0x4000);
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    printf("PostMessage hWnd=0x%lX msg=0x%X wParam=%ld lParam=%ld\n",
           (long)hwnd, (unsigned)msg, (long)wparam, (long)lparam);
    fflush(stdout);
    return 1;
}

/* No window exists here, so none is found (Win32 returns NULL then). */
intptr_t FindWindowEx(intptr_t parent, intptr_t childAfter, const char *className, const char *windowName)
{
    return 0;
}
