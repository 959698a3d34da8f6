/* Stand-in for the two Windows calls FileCheck makes: kernel32 GetConsoleWindow and user32 ShowWindow. */
#include <stdio.h>

void *GetConsoleWindow(void)
{
    return (void *)1;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    fprintf(stderr, "ShowWindow(%p, %d)\n", hWnd, nCmdShow);
    return 1;
}
