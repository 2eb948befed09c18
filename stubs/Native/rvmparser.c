/* Stand-in for rvmparser.dll, the native AVEVA PDMS/E3D .rvm parser that the RVM importer (025)
 * calls. Real .rvm files need the parser. This one reads a plain-text file that holds what the
 * parser reports, one item a line ('#' starts a comment):
 *   [ ... ]   a JSON message, handed to the notification callback as it stands
 *             ([{"FileInfo":{...}}], [{"beginModel":{...}}], [{"beginGroup":{...},"Geometry":"true"}], [{"EndGroup":{}}])
 *   mesh <r> <g> <b> <n> <n point coordinates> <m> <m vertex indexes> <k> <k line coordinates>
 *             one primitive, handed to the mesh callback (counts are numbers of values; six
 *             coordinates make one line segment)
 * OpenFile2 answers 1 when the file was read to its end, 0 when it can't be opened or a line is
 * wrong. OpenStore has no store to open and answers 0. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*Notification)(const char *value);
typedef void (*SetupVRMMesh)(double *points, int pointsCount, int *indexes, int indexesCount,
                             double *colors, double *lines, int linesCount);

/* Reads a count and then that many numbers from *p; NULL when they are missing. */
static double *read_numbers(char **p, int *count)
{
    char *end;
    long n = strtol(*p, &end, 10);
    if (end == *p || n < 0)
        return NULL;
    *p = end;
    double *values = malloc(sizeof(double) * (n > 0 ? n : 1));
    for (long i = 0; i < n; i++)
    {
        values[i] = strtod(*p, &end);
        if (end == *p)
        {
            free(values);
            return NULL;
        }
        *p = end;
    }
    *count = (int)n;
    return values;
}

static int report_mesh(char *p, SetupVRMMesh setupmesh)
{
    double colors[3];
    char *end;
    for (int i = 0; i < 3; i++, p = end)
    {
        colors[i] = strtod(p, &end);
        if (end == p)
            return 0;
    }
    int np = 0, ni = 0, nl = 0;
    double *points = read_numbers(&p, &np);
    double *index_values = points ? read_numbers(&p, &ni) : NULL;
    double *lines = index_values ? read_numbers(&p, &nl) : NULL;
    int ok = lines != NULL;
    if (ok)
    {
        int *indexes = malloc(sizeof(int) * (ni > 0 ? ni : 1));
        for (int i = 0; i < ni; i++)
            indexes[i] = (int)index_values[i];
        setupmesh(np ? points : NULL, np, ni ? indexes : NULL, ni, colors, nl ? lines : NULL, nl);
        free(indexes);
    }
    free(points);
    free(index_values);
    free(lines);
    return ok;
}

int OpenFile2(const char *filename, Notification notification, SetupVRMMesh setupmesh)
{
    FILE *f = fopen(filename, "r");
    if (!f)
        return 0;
    int ok = 1;
    size_t size = 0;
    char *line = NULL;
    while (ok && getline(&line, &size, f) != -1)
    {
        char *p = line + strspn(line, " \t");
        p[strcspn(p, "\r\n")] = 0;
        if (*p == '[')
            notification(p);
        else if (strncmp(p, "mesh", 4) == 0)
            ok = report_mesh(p + 4, setupmesh);
        else if (*p != '#' && *p != 0)
            ok = 0;
    }
    free(line);
    fclose(f);
    return ok;
}

int OpenStore(Notification notification)
{
    (void)notification;
    return 0;
}
