/* Stand-in for the Windows user32.dll on Linux: serves LockWorkStation and
   ExitWindowsEx by printing the call. It never locks, logs off or powers off
   the machine. */
#include <stdio.h>

int LockWorkStation(void)
{
    printf("stand-in user32: LockWorkStation()\n");
    fflush(stdout);
    return 1;
}

int ExitWindowsEx(unsigned int uFlags, unsigned int dwReserved)
{
    printf("stand-in user32: ExitWindowsEx(uFlags=0x%x, dwReserved=0x%x)\n",
           uFlags, dwReserved);
    fflush(stdout);
    return 1;
}
