/* Stand-in for Spaceware.dll, the 3D-mouse (SpaceMouse) driver bridge that the viewer's
 * InputSpaceWare P/Invokes. This machine has no 3D mouse: SpaceWare_Exist answers false, no event
 * is ever present and a read gives no motion and no buttons. Log and error callbacks are kept and
 * told that no device was found when the viewer initialises the driver. */
#include <stddef.h>

typedef void (*LogCallback)(const char *message);

static LogCallback logCallback;
static LogCallback errorCallback;

void SpaceWare_SetLogCallback(LogCallback callback) { logCallback = callback; }
void SpaceWare_SetErrorCallback(LogCallback callback) { errorCallback = callback; }

void SpaceWare_Init(void *hWnd, const char *applicationId)
{
    if (logCallback)
        logCallback("SpaceWare: no 3D mouse on this machine");
}

int SpaceWare_Exist(void) { return 0; }
int SpaceWare_DoesEventPresent(void) { return 0; }

void SpaceWare_Get(float *tx, float *ty, float *tz, float *rx, float *ry, float *rz, int *buttons)
{
    *tx = *ty = *tz = 0.0f;
    *rx = *ry = *rz = 0.0f;
    *buttons = 0;
}

void SpaceWare_ShowPropertyDialog(void) { }
void SpaceWare_ResetCache(void) { }
void SpaceWare_SetSensitivity(float sensitivity) { }
void SpaceWare_Close(void) { }
