/* Stand-in for AlvaTecCore.dll, the point-cloud core that the OBJ/point-cloud importer (020)
   P/Invokes: only getLASProjectInfo, which reads the public header of a LAS file. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>

/* The path comes as UTF-16 (CharSet.Unicode); file names are opened as UTF-8. */
static void to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[1] - 0xDC00);
            w++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* center: the middle of the points' box, extents: half its size, numPoints: how many points.
   Returns 0, or -1 when the file can't be read or holds no LAS header. */
int getLASProjectInfo(const uint16_t *path, double *center, double *extents, uint64_t *numPoints)
{
    char name[4096];
    unsigned char h[375];
    uint32_t legacy_count;
    uint64_t count;
    size_t n;
    int i;
    FILE *f;

    to_utf8(path, name, sizeof name);
    f = fopen(name, "rb");
    if (!f) return -1;
    n = fread(h, 1, sizeof h, f);
    fclose(f);
    if (n < 227 || memcmp(h, "LASF", 4) != 0) return -1;

    memcpy(&legacy_count, h + 107, 4);
    count = legacy_count;
    if (h[24] == 1 && h[25] >= 4 && n >= 255) memcpy(&count, h + 247, 8); /* LAS 1.4: 64-bit count */

    for (i = 0; i < 3; i++) {
        double max, min;
        memcpy(&max, h + 179 + 16 * i, 8);
        memcpy(&min, h + 187 + 16 * i, 8);
        center[i] = (min + max) / 2;
        extents[i] = (max - min) / 2;
    }
    *numPoints = count;
    return 0;
}
