/*
 * Stand-in for the controller's platform library CE5_PlatFormBase.dll, which Platform.cs imports.
 * Built with gcc into an ELF shared object under that name (CE5_PlatFormBase.targets).
 * ChangeSlot writes the selected slot's number into the file SLOT in the working directory,
 * where the stand-in device (Device/) reads it to know which slot module answers on port 0.
 */
#include <stdio.h>
#include <time.h>

void ChangeSlot(unsigned char slot)
{
    FILE *f = fopen("SLOT.tmp", "w");
    if (f == NULL) return;
    fprintf(f, "%d\n", slot);
    fclose(f);
    rename("SLOT.tmp", "SLOT");
}

int GetMCUSlotCount(void) { return 8; }

int QueryCounter(long long *count)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

int QueryFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
