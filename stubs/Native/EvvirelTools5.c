/* Stand-in for EvvirelTools5.dll, the MicroStation plug-in's (021) native helper library that works on
   MicroStation's element and view handles. An element ref is the MicroStation stand-in's native element
   record (Element record below): its level, and for a point cloud its points, colours and file. The
   level and the point cloud are read from it (the cloud handed to the callback in chunks of 1000
   points); views have no clip element here; the facet setup succeeds; the view camera is kept here (Set
   stores it, Get returns it); the corners of a box given by six planes are computed. */
#include <stdint.h>
#include <string.h>
#include <math.h>
#include <unistd.h>

typedef struct { int32_t level; int32_t unused; int64_t count; double *xyz; uint8_t *rgb; const char *file; } Element;
typedef int (*AddChunk)(double *xyz, uint8_t *rgb, int size);

static double camera[10] = { 0, 0, 1000,  0, 0, 0,  0, 1, 0,  0.7853981633974483 };

int ElementToApproximateFacets(void *elementH) { return 1; }

int GetPointCloudBuffer(void *elementRef, void *callback)
{
    const Element *e = elementRef;
    for (int64_t first = 0; first < e->count; first += 1000)
    {
        int size = e->count - first < 1000 ? (int)(e->count - first) : 1000;
        if (((AddChunk)callback)(e->xyz + first * 3, e->rgb + first * 3, size) != 0)
            break;
    }
    return 0;
}

unsigned int CheckMaterial(void *matSymb) { return 0; }

/* 0 when the point cloud's file exists */
int iSPointCloudFileExist(void *elementRef)
{
    const Element *e = elementRef;
    return e->file != NULL && access(e->file, F_OK) == 0 ? 0 : 1;
}

int GetLevelId(void *elementRef) { return ((const Element *)elementRef)->level; }

void CreateScreenShot(int view_num) { }

void ApplyClipElement(void *vinfo, int isClip, int64_t elementId) { }

void IsolateSelectElements(int isEnabled) { }

int GetActiveViewNumber(void) { return 0; }

void AttachMaterial(int64_t id, void *mat) { }

uint64_t GetNativeGlipElement(void *named_view) { return 0; }

void GetModelRefRange(void *model_ref, double *pResult) { memset(pResult, 0, 6 * sizeof(double)); }

void SetCameraPosition(double pX, double pY, double pZ, double tX, double tY, double tZ,
                       double upX, double upY, double upZ, double angle)
{
    double c[10] = { pX, pY, pZ, tX, tY, tZ, upX, upY, upZ, angle };
    memcpy(camera, c, sizeof(c));
}

/* eye, target, up, angle (radians) */
void GetCameraPosition(double *pResult, int view_num) { memcpy(pResult, camera, sizeof(camera)); }

/* planes: six planes of (d, nx, ny, nz) with n.p + d = 0, opposite planes in pairs (0,1), (2,3),
   (4,5); written back: the eight corners (x, y, z) where one plane of each pair meets. */
void GetIntersectionPoints(double *planes)
{
    double out[24];
    int k = 0;
    for (int a = 0; a < 2; a++)
        for (int b = 2; b < 4; b++)
            for (int c = 4; c < 6; c++)
            {
                const double *p[3] = { planes + a * 4, planes + b * 4, planes + c * 4 };
                double m[3][3], d[3];
                for (int i = 0; i < 3; i++) { m[i][0] = p[i][1]; m[i][1] = p[i][2]; m[i][2] = p[i][3]; d[i] = -p[i][0]; }
                double det = m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
                           - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
                           + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
                for (int j = 0; j < 3; j++)
                {
                    double t[3][3];
                    memcpy(t, m, sizeof(t));
                    for (int i = 0; i < 3; i++) t[i][j] = d[i];
                    double dj = t[0][0] * (t[1][1] * t[2][2] - t[1][2] * t[2][1])
                              - t[0][1] * (t[1][0] * t[2][2] - t[1][2] * t[2][0])
                              + t[0][2] * (t[1][0] * t[2][1] - t[1][1] * t[2][0]);
                    out[k++] = fabs(det) < 1e-12 ? 0 : dj / det;
                }
            }
    memcpy(planes, out, sizeof(out));
}
