/* Stand-in for StreamVIM.dll, the viewer's native model streaming and rendering engine that
 * SceneBuilder P/Invokes. There is no GPU renderer here. What is plain file and memory work is
 * done: files are mapped into memory (FileMap_*, with mmap on the descriptor the viewer hands in)
 * and read from the mapping, the pointer size and the process's virtual memory are reported. The
 * renderer's own parts decode and draw nothing: the cycle buffer hands out no fragment or texture
 * buffers, no mesh, point-cloud or texture fragment is decoded (the scene keeps its objects
 * without meshes), rays hit no fragment, the occlusion test hides nothing, and the render event is
 * a function that draws nothing. The texture format is the desktop one (DXT). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct { void *base; size_t length; } FileMap;

/* SceneBuilder.SupportedTextureFormat and SceneBuilder.AnsferNativeTexture */
enum { FORMAT_UNKNOWN, FORMAT_PVRTC, FORMAT_DXT };
enum { TEXTURE_EMPTY, TEXTURE_OK, TEXTURE_WAIT };

void *SceneBuilder3_FileMap_New(void) { return calloc(1, sizeof(FileMap)); }

void SceneBuilder3_FileMap_UnMap(FileMap *map)
{
    if (map && map->base) {
        munmap(map->base, map->length);
        map->base = NULL;
        map->length = 0;
    }
}

void SceneBuilder3_FileMap_Delete(FileMap *map)
{
    SceneBuilder3_FileMap_UnMap(map);
    free(map);
}

/* file is the open file's descriptor (FileStream.Handle under Mono); the mapping starts at a
 * page boundary, so baseOffset tells where offset lies in it. */
void *SceneBuilder3_FileMap_Map(FileMap *map, intptr_t file, int64_t offset, int64_t length, uint32_t *baseOffset, const char *nameOfMappingObject)
{
    long page = sysconf(_SC_PAGESIZE);
    int64_t start = offset - offset % page;
    SceneBuilder3_FileMap_UnMap(map);
    *baseOffset = (uint32_t)(offset - start);
    map->length = (size_t)(length + *baseOffset);
    if (map->length == 0)
        map->length = 1;
    map->base = mmap(NULL, map->length, PROT_READ | (nameOfMappingObject ? PROT_WRITE : 0), MAP_SHARED, (int)file, start);
    if (map->base == MAP_FAILED) {
        map->base = NULL;
        map->length = 0;
    }
    return map->base;
}

void SceneBuilder3_FileMap_UnMap_Read(const uint8_t *mem, int64_t offset, void *to, int length)
{
    memcpy(to, mem + offset, (size_t)length);
}

int SceneBuilder_PtrSize(void) { return (int)sizeof(void *); }

/* The process's virtual memory in bytes (first field of /proc/self/statm, in pages). */
uint64_t SceneBuilder_GetTaskVM(void)
{
    unsigned long long pages = 0;
    FILE *f = fopen("/proc/self/statm", "r");
    if (f) {
        if (fscanf(f, "%llu", &pages) != 1)
            pages = 0;
        fclose(f);
    }
    return (uint64_t)pages * (uint64_t)sysconf(_SC_PAGESIZE);
}

int SceneBuilder_GetSupportedTextureFormat(void) { return FORMAT_DXT; }

static void RenderEvent(int eventID) { }
void *SceneBuilder_GetRenderEventFunc(void) { return (void *)RenderEvent; }

/* cycle buffer: the viewer's managed arrays are filled by the renderer; none is handed out here */
void SceneBuilder_CycleBuf_Init(void *args) { }
void SceneBuilder_CycleBuf_Reset(void) { }
void SceneBuilder_CycleBuf_Info(int *all_used, int *count_used, int *all_free, int *max_free)
{
    *all_used = *count_used = *all_free = *max_free = 0;
}
int SceneBuilder_CycleBuf_AllocFragmentBuf(void *args, void *result) { return 0; }
void SceneBuilder_CycleBuf_FreeFragmentBuf(void *result) { }
int SceneBuilder_CycleBuf_AllocTextureBuf(int size, void *args) { return 0; }
void SceneBuilder_CycleBuf_FreeTextureBuf(void *args) { }

/* fragments */
int SceneBuilder_LoadFragment(const uint8_t *mem, int64_t offset, int length, void *args, int format) { return 0; }
int SceneBuilder_LoadPointCloudFragment(const uint8_t *mem, int64_t offset, void *args) { return 0; }
float SceneBuilder_IntersectFragment(void *args) { return -1.0f; }
int SceneBuilder_GetFragmentTriangle(void *args) { return -1; }
float SceneBuilder_IntersectPointCloudFragment(void *args) { return -1.0f; }
int SceneBuilder_NearestFragment(void *args) { return 0; }
int SceneBuilder_MOC_TestAABB(void *args) { return 0; }

/* textures */
int SceneBuilder_LoadTexture(intptr_t file, int64_t offset, int length, void *args) { return 0; }
void SceneBuilder_RequestTexture(int indx, void *args) { }
int SceneBuilder_GetAnsferTexture(int *indx, void **native, int *errorCode)
{
    *native = NULL;
    *errorCode = 0;
    return TEXTURE_EMPTY;
}
void SceneBuilder_CancelTextures(void) { }
void SceneBuilder_DeleteTexture(void *native) { }
