/* Stand-in for PDFRenderPlugin.dll, the native PDF renderer whose page-size functions the
 * Vectorworks bridge (007, VSHEETS) calls. It renders nothing: it reads the PDF file and takes a
 * page's size from the first "/MediaBox [x0 y0 x1 y1]" in the file (in points). Every function
 * answers 0 for success, as the callers test. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *text; long length; } Document;
typedef struct { float width, height; } Page;

int Lib_Init(int previewWidth, int previewHeight, void *getClockTick, void *convertRTL, void *logFunc)
{
    return 0;
}

int Lib_Deinit(void)
{
    return 0;
}

/* Opens the file named by the UTF-8 path; pagesCount gets the number of "/Type /Page" objects. */
int Lib_Parse_CStr(const char *path, Document **handle, int *pagesCount, int *test)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return 1;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    Document *doc = malloc(sizeof(Document));
    doc->text = malloc(length + 1);
    doc->length = (long)fread(doc->text, 1, length, f);
    doc->text[doc->length] = 0;
    fclose(f);
    if (doc->length < 5 || memcmp(doc->text, "%PDF-", 5) != 0)
    {
        free(doc->text);
        free(doc);
        return 2;
    }
    int pages = 0;
    for (char *p = doc->text; (p = strstr(p, "/Type /Page")) != NULL; p += 11)
        if (p[11] != 's')
            pages++;
    *pagesCount = pages;
    *handle = doc;
    return 0;
}

int Lib_OpenPage(Document *doc, int pageNumber, Page **pageHandle)
{
    static Page page;
    char *box = doc ? strstr(doc->text, "/MediaBox") : NULL;
    float x0, y0, x1, y1;
    if (!box || sscanf(box + 9, " [ %f %f %f %f", &x0, &y0, &x1, &y1) != 4)
        return 1;
    page.width = x1 - x0;
    page.height = y1 - y0;
    *pageHandle = &page;
    return 0;
}

int Lib_GetPageExtents(Page *page, float *width, float *height)
{
    if (!page)
        return 1;
    *width = page->width;
    *height = page->height;
    return 0;
}

int Lib_CloseDocument(Document *doc)
{
    if (doc)
    {
        free(doc->text);
        free(doc);
    }
    return 0;
}
