/* Stand-in for MicroStation's stdmdlbltin.dll (MDL built-ins the MicroStation plug-in (021) calls): no
   MicroStation selection or views here; nothing is selected and no view has a clip boundary. */
#include <stdint.h>
#include <stddef.h>

void mdlSelect_freeAll(void) { }

void *mdlViewInfo_getClipBoundElementId(uint64_t *pElementId, void *vinfo) { *pElementId = 0; return NULL; }

void *mdlView_getClipBoundaryElement(uint64_t *pElementId, int viewIndex) { *pElementId = 0; return NULL; }
