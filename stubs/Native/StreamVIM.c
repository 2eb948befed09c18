/* Stand-in for StreamVIM.dll, the viewer's native model streaming and rendering engine that
 * SceneBuilder P/Invokes. There is no GPU renderer here. What is plain file and memory work is
 * done: files are mapped into memory (FileMap_*, with mmap on the descriptor the viewer hands in)
 * and read from the mapping, the pointer size and the process's virtual memory are reported. The
 * renderer's own parts decode and draw nothing: the cycle buffer hands out no fragment or texture
 * buffers, no mesh, point-cloud or texture fragment is loaded for drawing (the scene keeps its
 * objects without meshes), the occlusion test hides nothing, and the render event is a function
 * that draws nothing. The texture format is the desktop one (DXT).
 * The geometry queries compute on the mapped fragment (IndexedVertices: after tree_len bytes,
 * verticesCount float x, y, z, then indicesCount 16-bit indices, three a triangle; other formats
 * and point clouds are not read): a ray segment's nearest triangle (IntersectFragment), a
 * triangle by its index (GetFragmentTriangle) and the nearest point of the triangles to a
 * capsule's axis within its radius (NearestFragment). */
#include <math.h>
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
float SceneBuilder_IntersectPointCloudFragment(void *args) { return -1.0f; }

/* SceneBuilder.IntersectFragmentArgs: f0..f12 are the query's inputs and outputs */
#pragma pack(push, 4)
typedef struct {
    const uint8_t *mem; int64_t offset;
    int32_t tree_len, verticesCount, indicesCount, format, lenght;
    float f[13];
} IntersectFragmentArgs;
#pragma pack(pop)

typedef struct { const float *v; const uint16_t *idx; int nv, ntri; } Mesh;

static int mesh(const IntersectFragmentArgs *a, Mesh *m)
{
    if (a->format != 0 || a->verticesCount <= 0)
        return 0;
    m->v = (const float *)(a->mem + a->offset + a->tree_len);
    m->idx = (const uint16_t *)(m->v + 3 * a->verticesCount);
    m->nv = a->verticesCount;
    m->ntri = a->indicesCount / 3;
    return 1;
}

/* the triangle's corners, or 0 when an index lies outside the vertices */
static int corners(const Mesh *m, int t, double c[3][3])
{
    for (int j = 0; j < 3; j++) {
        int i = m->idx[t * 3 + j];
        if (i >= m->nv)
            return 0;
        for (int k = 0; k < 3; k++)
            c[j][k] = m->v[i * 3 + k];
    }
    return 1;
}

static void sub(const double *a, const double *b, double *o) { for (int k = 0; k < 3; k++) o[k] = a[k] - b[k]; }
static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void cross(const double *a, const double *b, double *o)
{
    o[0] = a[1] * b[2] - a[2] * b[1]; o[1] = a[2] * b[0] - a[0] * b[2]; o[2] = a[0] * b[1] - a[1] * b[0];
}

static void put_corners(IntersectFragmentArgs *a, double c[3][3])
{
    for (int j = 0; j < 3; j++)
        for (int k = 0; k < 3; k++)
            a->f[4 + j * 3 + k] = (float)c[j][k];
}

/* The segment f0..f2 -> f3..f5 against both sides of every triangle (Moller-Trumbore): the nearest
 * hit's fraction of the segment, its unit normal (f0..f2), whether it was hit from behind (f3) and
 * its corners (f4..f12); -1 for no hit. */
float SceneBuilder_IntersectFragment(void *args)
{
    IntersectFragmentArgs *a = args;
    Mesh m;
    double p0[3] = { a->f[0], a->f[1], a->f[2] }, d[3], best = 2, hit[3][3];
    d[0] = a->f[3] - p0[0]; d[1] = a->f[4] - p0[1]; d[2] = a->f[5] - p0[2];
    if (!mesh(a, &m))
        return -1.0f;
    for (int t = 0; t < m.ntri; t++) {
        double c[3][3], e1[3], e2[3], h[3], s[3], q[3];
        if (!corners(&m, t, c))
            continue;
        sub(c[1], c[0], e1); sub(c[2], c[0], e2);
        cross(d, e2, h);
        double det = dot(e1, h);
        if (det > -1e-12 && det < 1e-12)
            continue;
        sub(p0, c[0], s);
        double u = dot(s, h) / det;
        if (u < 0 || u > 1)
            continue;
        cross(s, e1, q);
        double v = dot(d, q) / det, tt = dot(e2, q) / det;
        if (v < 0 || u + v > 1 || tt < 0 || tt > 1 || tt >= best)
            continue;
        best = tt;
        memcpy(hit, c, sizeof hit);
    }
    if (best > 1)
        return -1.0f;
    double e1[3], e2[3], n[3];
    sub(hit[1], hit[0], e1); sub(hit[2], hit[0], e2);
    cross(e1, e2, n);
    double len = sqrt(dot(n, n));
    for (int k = 0; k < 3; k++)
        a->f[k] = (float)(n[k] / len);
    a->f[3] = dot(n, d) > 0 ? 1.0f : 0.0f;
    put_corners(a, hit);
    return (float)best;
}

/* the triangle f0 (its index) into f4..f12; -1 when there is none */
int SceneBuilder_GetFragmentTriangle(void *args)
{
    IntersectFragmentArgs *a = args;
    Mesh m;
    double c[3][3];
    int t = (int)a->f[0];
    if (!mesh(a, &m) || t < 0 || t >= m.ntri || !corners(&m, t, c))
        return -1;
    put_corners(a, c);
    return 0;
}

/* the point of triangle c nearest to p (Ericson, Real-Time Collision Detection 5.1.5) */
static void closest_on_triangle(const double *p, double c[3][3], double *out)
{
    double ab[3], ac[3], ap[3], bp[3], cp[3];
    sub(c[1], c[0], ab); sub(c[2], c[0], ac); sub(p, c[0], ap);
    double d1 = dot(ab, ap), d2 = dot(ac, ap);
    if (d1 <= 0 && d2 <= 0) { memcpy(out, c[0], 3 * sizeof(double)); return; }
    sub(p, c[1], bp);
    double d3 = dot(ab, bp), d4 = dot(ac, bp);
    if (d3 >= 0 && d4 <= d3) { memcpy(out, c[1], 3 * sizeof(double)); return; }
    double vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) { double v = d1 / (d1 - d3); for (int k = 0; k < 3; k++) out[k] = c[0][k] + v * ab[k]; return; }
    sub(p, c[2], cp);
    double d5 = dot(ab, cp), d6 = dot(ac, cp);
    if (d6 >= 0 && d5 <= d6) { memcpy(out, c[2], 3 * sizeof(double)); return; }
    double vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) { double w = d2 / (d2 - d6); for (int k = 0; k < 3; k++) out[k] = c[0][k] + w * ac[k]; return; }
    double va = d3 * d6 - d5 * d4;
    if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) {
        double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
        for (int k = 0; k < 3; k++) out[k] = c[1][k] + w * (c[2][k] - c[1][k]);
        return;
    }
    double denom = 1 / (va + vb + vc), v = vb * denom, w = vc * denom;
    for (int k = 0; k < 3; k++) out[k] = c[0][k] + ab[k] * v + ac[k] * w;
}

/* The capsule's axis f0..f2 (up) -> f3..f5 (down) and radius f6: the triangles' point nearest to the
 * axis (f0..f2) and the axis' point nearest to it (f3..f5), when they lie within the radius. The axis
 * is walked in steps of at most half the radius, each step's point taken to its nearest triangle
 * point, and the best of them refined on the axis by the nearest point's projection. */
int SceneBuilder_NearestFragment(void *args)
{
    IntersectFragmentArgs *a = args;
    Mesh m;
    double up[3] = { a->f[0], a->f[1], a->f[2] }, axis[3], r = a->f[6], best = -1, near[3] = { 0, 0, 0 }, onAxis[3] = { 0, 0, 0 };
    axis[0] = a->f[3] - up[0]; axis[1] = a->f[4] - up[1]; axis[2] = a->f[5] - up[2];
    if (!mesh(a, &m) || r <= 0)
        return 0;
    double len2 = dot(axis, axis), len = sqrt(len2);
    int steps = 1 + (int)(len / (r * 0.5));
    for (int t = 0; t < m.ntri; t++) {
        double c[3][3];
        if (!corners(&m, t, c))
            continue;
        for (int i = 0; i <= steps; i++) {
            double s = (double)i / steps, p[3], q[3], pq[3];
            for (int k = 0; k < 3; k++) p[k] = up[k] + s * axis[k];
            for (int pass = 0; pass < 2; pass++) {
                closest_on_triangle(p, c, q);
                if (pass == 0 && len2 > 0) {
                    /* the axis point nearest to q */
                    sub(q, up, pq);
                    double u = dot(pq, axis) / len2;
                    u = u < 0 ? 0 : u > 1 ? 1 : u;
                    for (int k = 0; k < 3; k++) p[k] = up[k] + u * axis[k];
                }
            }
            sub(q, p, pq);
            double d2 = dot(pq, pq);
            if (d2 <= r * r && (best < 0 || d2 < best)) {
                best = d2;
                memcpy(near, q, sizeof near);
                memcpy(onAxis, p, sizeof onAxis);
            }
        }
    }
    if (best < 0)
        return 0;
    for (int k = 0; k < 3; k++) {
        a->f[k] = (float)near[k];
        a->f[3 + k] = (float)onAxis[k];
    }
    return 1;
}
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
