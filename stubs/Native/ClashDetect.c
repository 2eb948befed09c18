/* Stand-in for ClashDetect, the viewer's (013) native narrow phase of the clash test. The viewer's broad
   phase (SceneBuilderClashes' FindPairs over the objects' bounding boxes) hands each candidate pair of
   objects here, fragment by fragment (SceneBuilder.ClashNarrowPhaseNative.cs): slot 0 and slot 1 get a
   transform (rotation rows and offset) and a mesh in a mapped file (IndexedVertices: float x, y, z per
   vertex; PackedVertices: quant and min, then 16-bit steps; 16-bit indices after the vertices, three a
   triangle). Exec tests every triangle of slot 0 against every triangle of slot 1 in the common frame:
   two triangles clash where an edge of one crosses the other; each clashing pair gives one contact (the
   crossing point, distance 0, both triangles' indices), up to maxContacts. Coplanar touching is not
   reported; point clouds are not tested (AssignPCData refuses them). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 4)
typedef struct { float toleranceX, toleranceY, toleranceZ; int32_t testType; } ParamsArgs;
typedef struct { float r[9]; double x, y, z; } TransformArgs;
typedef struct { uint8_t *mem; int64_t offset; int32_t tree_len, verticesCount, indicesCount, format; int64_t lenght; double scaleX, scaleY, scaleZ; } MeshArgs;
typedef struct { double distance; double x0, y0, z0; double x1, y1, z1; int32_t triIndex0, triIndex1; } ResultArgs;
#pragma pack(pop)

typedef struct { double *v; int nv; uint16_t *idx; int ni; TransformArgs t; } Slot;
typedef struct { Slot slot[2]; int maxContacts, count; ResultArgs *results; ParamsArgs params; } Item;

void ClashDetectInit(const void *workingFolder) { }
void ClashDetectClose(void) { }

void *ClashDetectNarrowPhaseItemNew(int useQuat, int flags, int maxContacts)
{
    Item *item = calloc(1, sizeof(Item));
    item->maxContacts = maxContacts > 0 ? maxContacts : 1;
    item->results = calloc(item->maxContacts, sizeof(ResultArgs));
    return item;
}

void ClashDetectNarrowPhaseItemAssignParams(Item *item, const ParamsArgs *args) { item->params = *args; }

void ClashDetectNarrowPhaseItemAssignTransform(Item *item, int indx, const TransformArgs *args) { item->slot[indx].t = *args; }

static float rd_f(const uint8_t **p) { float f; memcpy(&f, *p, 4); *p += 4; return f; }
static uint16_t rd_u16(const uint8_t **p) { uint16_t u; memcpy(&u, *p, 2); *p += 2; return u; }

/* The mesh's vertices are taken into the native frame (x and z swapped, as the viewer's transforms and results
   are), scaled, then rotated and moved into the common frame. */
int ClashDetectNarrowPhaseItemAssignData(Item *item, int indx, const MeshArgs *a)
{
    Slot *s = &item->slot[indx];
    const uint8_t *p = a->mem + a->offset + a->tree_len;
    float quant[3] = { 0, 0, 0 }, min[3] = { 0, 0, 0 };
    if (a->format != 0 && a->format != 1) return 0;
    if (a->format == 1) {
        for (int k = 0; k < 3; k++) quant[k] = rd_f(&p);
        for (int k = 0; k < 3; k++) min[k] = rd_f(&p);
    }
    free(s->v); free(s->idx);
    s->nv = a->verticesCount; s->ni = a->indicesCount - a->indicesCount % 3;
    s->v = malloc(sizeof(double) * 3 * (s->nv > 0 ? s->nv : 1));
    s->idx = malloc(sizeof(uint16_t) * (a->indicesCount > 0 ? a->indicesCount : 1));
    for (int i = 0; i < s->nv; i++) {
        double l[3];
        for (int k = 0; k < 3; k++) l[2 - k] = a->format == 0 ? rd_f(&p) : min[k] + quant[k] * rd_u16(&p);
        l[0] *= a->scaleX; l[1] *= a->scaleY; l[2] *= a->scaleZ;
        const float *r = s->t.r;
        s->v[i * 3 + 0] = r[0] * l[0] + r[1] * l[1] + r[2] * l[2] + s->t.x;
        s->v[i * 3 + 1] = r[3] * l[0] + r[4] * l[1] + r[5] * l[2] + s->t.y;
        s->v[i * 3 + 2] = r[6] * l[0] + r[7] * l[1] + r[8] * l[2] + s->t.z;
    }
    for (int i = 0; i < a->indicesCount; i++) s->idx[i] = rd_u16(&p);
    for (int i = 0; i < s->ni; i++) if (s->idx[i] >= s->nv) return 0;
    return 1;
}

int ClashDetectNarrowPhaseItemAssignPCData(Item *item, int indx, const void *args) { return 0; }

static void sub(const double *a, const double *b, double *o) { o[0] = a[0] - b[0]; o[1] = a[1] - b[1]; o[2] = a[2] - b[2]; }
static void cross(const double *a, const double *b, double *o) { o[0] = a[1] * b[2] - a[2] * b[1]; o[1] = a[2] * b[0] - a[0] * b[2]; o[2] = a[0] * b[1] - a[1] * b[0]; }
static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }

/* Segment p0-p1 against triangle (a, b, c) (Moller-Trumbore); the crossing point goes to out. */
static int segTri(const double *p0, const double *p1, const double *a, const double *b, const double *c, double *out)
{
    double d[3], e1[3], e2[3], h[3], s[3], q[3];
    sub(p1, p0, d); sub(b, a, e1); sub(c, a, e2);
    cross(d, e2, h);
    double det = dot(e1, h);
    if (det > -1e-12 && det < 1e-12) return 0;
    double f = 1.0 / det;
    sub(p0, a, s);
    double u = f * dot(s, h);
    if (u < 0 || u > 1) return 0;
    cross(s, e1, q);
    double v = f * dot(d, q);
    if (v < 0 || u + v > 1) return 0;
    double t = f * dot(e2, q);
    if (t < 0 || t > 1) return 0;
    for (int k = 0; k < 3; k++) out[k] = p0[k] + t * d[k];
    return 1;
}

static int triTri(const double *t0[3], const double *t1[3], double *out)
{
    for (int e = 0; e < 3; e++) {
        if (segTri(t0[e], t0[(e + 1) % 3], t1[0], t1[1], t1[2], out)) return 1;
        if (segTri(t1[e], t1[(e + 1) % 3], t0[0], t0[1], t0[2], out)) return 1;
    }
    return 0;
}

static void box(const Slot *s, int tri, double *mn, double *mx)
{
    for (int k = 0; k < 3; k++) { mn[k] = 1e300; mx[k] = -1e300; }
    for (int j = 0; j < 3; j++) {
        const double *v = s->v + 3 * s->idx[tri * 3 + j];
        for (int k = 0; k < 3; k++) { if (v[k] < mn[k]) mn[k] = v[k]; if (v[k] > mx[k]) mx[k] = v[k]; }
    }
}

int ClashDetectNarrowPhaseItemExec(Item *item)
{
    Slot *s0 = &item->slot[0], *s1 = &item->slot[1];
    item->count = 0;
    if (!s0->v || !s1->v) return 0;
    for (int i = 0; i < s0->ni / 3 && item->count < item->maxContacts; i++) {
        double mn0[3], mx0[3];
        box(s0, i, mn0, mx0);
        const double *t0[3] = { s0->v + 3 * s0->idx[i * 3], s0->v + 3 * s0->idx[i * 3 + 1], s0->v + 3 * s0->idx[i * 3 + 2] };
        for (int j = 0; j < s1->ni / 3 && item->count < item->maxContacts; j++) {
            double mn1[3], mx1[3], pt[3];
            box(s1, j, mn1, mx1);
            if (mn0[0] > mx1[0] || mn1[0] > mx0[0] || mn0[1] > mx1[1] || mn1[1] > mx0[1] || mn0[2] > mx1[2] || mn1[2] > mx0[2]) continue;
            const double *t1[3] = { s1->v + 3 * s1->idx[j * 3], s1->v + 3 * s1->idx[j * 3 + 1], s1->v + 3 * s1->idx[j * 3 + 2] };
            if (!triTri(t0, t1, pt)) continue;
            ResultArgs *r = &item->results[item->count++];
            r->distance = 0;
            r->x0 = r->x1 = pt[0]; r->y0 = r->y1 = pt[1]; r->z0 = r->z1 = pt[2];
            r->triIndex0 = i; r->triIndex1 = j;
        }
    }
    return item->count;
}

int ClashDetectNarrowPhaseItemGetResult(Item *item, int indx, ResultArgs *args)
{
    if (indx < 0 || indx >= item->count) return 0;
    *args = item->results[indx];
    return 1;
}

void ClashDetectNarrowPhaseItemDelete(Item *item)
{
    for (int k = 0; k < 2; k++) { free(item->slot[k].v); free(item->slot[k].idx); }
    free(item->results);
    free(item);
}
