/* Stand-in for ClashDetect.dll, the viewer's native narrow-phase clash engine that SceneBuilder
 * P/Invokes (ClashDetect*). Plain stand-in: a narrow-phase item is made, takes its parameters,
 * transforms and meshes, and runs, but tests no triangles, so it reports no contacts (Exec answers
 * 0 and there is no result to read). The viewer's broad phase, grouping and results logic run in
 * its own code around it. */
#include <stdlib.h>

typedef struct { int useQuat, flags, maxContacts; } NarrowPhaseItem;

void ClashDetectInit(const void *workingFolder) { }
void ClashDetectClose(void) { }

void *ClashDetectNarrowPhaseItemNew(int useQuat, int flags, int maxContacts)
{
    NarrowPhaseItem *item = (NarrowPhaseItem *)calloc(1, sizeof(NarrowPhaseItem));
    item->useQuat = useQuat;
    item->flags = flags;
    item->maxContacts = maxContacts;
    return item;
}

void ClashDetectNarrowPhaseItemAssignParams(NarrowPhaseItem *item, void *args) { }
void ClashDetectNarrowPhaseItemAssignTransform(NarrowPhaseItem *item, int indx, void *args) { }
int ClashDetectNarrowPhaseItemAssignData(NarrowPhaseItem *item, int indx, void *args) { return 1; }
int ClashDetectNarrowPhaseItemAssignPCData(NarrowPhaseItem *item, int indx, void *args) { return 1; }
int ClashDetectNarrowPhaseItemExec(NarrowPhaseItem *item) { return 0; }
int ClashDetectNarrowPhaseItemGetResult(NarrowPhaseItem *item, int indx, void *args) { return 0; }
void ClashDetectNarrowPhaseItemDelete(NarrowPhaseItem *item) { free(item); }
