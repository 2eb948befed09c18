/* Stand-in for RCPReader.dll, the ReCap project reader that the OBJ/point-cloud importer (020)
   P/Invokes. ReCap projects can't be read here: getProjectInfo always answers failure (-1). */
#include <stdint.h>

int getProjectInfo(const uint16_t *path, double *center, uint64_t *numPoints)
{
    (void)path; (void)center; (void)numPoints;
    return -1;
}
