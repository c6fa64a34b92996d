/*
 * Stand-in for the six Win32 entry points that Wizard.exe calls (user32, gdi32, kernel32), which
 * Mono on Linux does not have. Wizard.exe.config maps them here. Regions are libgdiplus regions,
 * which System.Drawing's Region.FromHrgn accepts.
 */
#include <stdint.h>

typedef struct { int x, y, width, height; } GpRect;
extern int GdipCreateRegionRectI(const GpRect *rect, void **region);
extern int GdipDeleteRegion(void *region);

int SetProcessDPIAware(void) { return 1; }

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *hwnd, int message, intptr_t w, intptr_t l) { return 0; }

/* A rectangle of the given bounds; the corner rounding is not drawn here. */
void *CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height)
{
    GpRect rect = { left, top, right - left, bottom - top };
    void *region = 0;
    return GdipCreateRegionRectI(&rect, &region) == 0 ? region : 0;
}

int DeleteObject(void *handle) { return GdipDeleteRegion(handle) == 0; }

/* No IO counters here, so the wizard reports no progress while install.exe runs. */
int GetProcessIoCounters(void *process, void *counters) { return 0; }
