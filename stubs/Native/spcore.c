/* Stand-in for spcore.dll, the native scene-processor core that the scene processor (028 AlvaTec)
 * calls through WLoader. It converts nothing: Init and MakeSheetsTiles answer 0, and ImportScene
 * reports the part's progress (load, then save) through the callback and answers a result block
 * (int32 length, then a ResultInfo message): empty for Ok, or res = UserCancel (-5) when the
 * callback asks to cancel. FreeResData frees that block. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int (*ProgressCallback)(int msg, int val, unsigned count, unsigned total);

int Init(const uint16_t *workingFolder, const uint16_t *projectName, const uint16_t *settingsPath,
         int renderAppearance, int uses3dSceneV2, float pointCloudDistance)
{
    return 0;
}

void *ImportScene(const uint16_t *dataDir, const uint16_t *dbFileName, const uint16_t *displayName,
                  const uint16_t *prevSceneDefPath, const float *transform, int rightHanded,
                  ProgressCallback progress)
{
    /* field 1 (res), varint of -5 as a 64-bit two's complement number */
    static const unsigned char user_cancel[] = { 8, 0xFB, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 };
    int canceled = progress && (progress(0, 0, 0, 0) || progress(3, 100, 1, 1));
    int32_t len = canceled ? (int32_t)sizeof user_cancel : 0;
    unsigned char *block = malloc(4 + sizeof user_cancel);
    memcpy(block, &len, 4);
    memcpy(block + 4, user_cancel, len);
    return block;
}

int MakeSheetsTiles(const uint16_t *sheetTilesPath)
{
    return 0;
}

void FreeResData(void *resData)
{
    free(resData);
}
