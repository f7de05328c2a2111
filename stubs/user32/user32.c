/* A stand-in for the Windows desktop's user32.dll, so that dump4chan's `hide` runs under Mono.
   Its desktop has one window, the console. Mono loads it as libuser32.dll.so:
   gcc -shared -fPIC -o stubs/user32/libuser32.dll.so stubs/user32/user32.c */
#include <stdio.h>

/* Whether the console window is visible */
static int visible = 1;

/* Returns the console window's handle for any window name, and zero without one */
void *FindWindow(const char *lpClassName, const char *lpWindowName) {
    return lpWindowName ? (void *)1 : NULL;
}

/* Hides (SW_HIDE, 0) or shows (SW_SHOWNORMAL, 1) the console; returns whether it was visible */
int ShowWindow(void *hWnd, int nCmdShow) {
    int wasVisible = visible;
    visible = nCmdShow != 0;
    fprintf(stderr, visible ? "console window shown\n" : "console window hidden\n");
    return wasVisible;
}
