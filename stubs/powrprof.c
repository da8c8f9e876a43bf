/* Stand-in for the Windows powrprof.dll on Linux: serves SetSuspendState by
   printing the call. It never suspends, hibernates or powers off the machine. */
#include <stdio.h>

/* Parameter order as in SystemModule's DllImport (Win32 BOOLs). */
int SetSuspendState(int disableWake, int forceCritical, int hibernate)
{
    printf("stand-in powrprof: SetSuspendState(disableWake=%d, forceCritical=%d, hibernate=%d)\n",
           disableWake, forceCritical, hibernate);
    fflush(stdout);
    return 1;
}
