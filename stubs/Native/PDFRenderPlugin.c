/* Stand-in for PDFRenderPlugin.dll, the native PDF renderer. It renders nothing. The Vectorworks bridge (007,
 * VSHEETS) calls its page-size functions: it reads the PDF file and takes a page's size from its
 * "/MediaBox [x0 y0 x1 y1]" (in points), else from the first one in the file. The viewer (013, VectorDocumentProcessor) calls the rest:
 * documents open the same way (Lib_Parse), render buffers hold real pixel memory that a render leaves blank
 * (white paper, the render done at once), markups and markup pages are kept as handles that draw nothing, text
 * is measured at half an em a character (no fonts: a font loads when its file can be read), pages have no
 * text, viewports or labels, a page's preview is a blank (white) PNG of its shape written through Debian's
 * libstb (stbi_write_png), and OCR and PNG renders to memory answer failure. A document made for export keeps
 * the pages created or imported into it and is saved as a PDF of blank pages of those sizes. Every function
 * answers 0 for success, as the callers test. The viewer hands each string and buffer as its pinned
 * GenericArrayArg (VectorDocumentProcessor.PinnedArray): a slot holding the managed byte[] (ArrayArg below). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <dlfcn.h>

typedef struct { char *text; long length; } Document;
typedef struct { float width, height; } Page;

static int previewSize[2] = { 224, 175 };

int Lib_Init(int previewWidth, int previewHeight, void *getClockTick, void *convertRTL, void *logFunc)
{
    previewSize[0] = previewWidth;
    previewSize[1] = previewHeight;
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

/* The page's own "/MediaBox" (inside its "/Type /Page" object), else the first one in the file (inherited). */
static char *PageMediaBox(Document *doc, int pageNumber)
{
    char *p = doc->text, *end, *box;
    while ((p = strstr(p, "/Type /Page")) != NULL && (p[11] == 's' || pageNumber-- > 0))
        p += 11;
    if (!p)
        return NULL;
    end = strstr(p, "endobj");
    while (p > doc->text && memcmp(p, "obj", 3) != 0)
        p--;
    box = strstr(p, "/MediaBox");
    return box && (!end || box < end) ? box : strstr(doc->text, "/MediaBox");
}

int Lib_OpenPage(Document *doc, int pageNumber, Page **pageHandle)
{
    static Page page;
    char *box = doc ? PageMediaBox(doc, pageNumber) : NULL;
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

/* ---- the viewer (013): VectorDocumentProcessor ---- */

/* A pinned GenericArrayArg holds a reference to a Mono array: its length lies 24 bytes into the array object, its
 * elements from 32 (64-bit runtime). A null reference is no string. */
typedef struct { char *array; } ArrayArg;
static size_t ArgLength(const ArrayArg *arg) { return arg && arg->array ? *(const size_t *)(arg->array + 24) : 0; }
static char *ArgBytes(const ArrayArg *arg) { return arg && arg->array ? arg->array + 32 : NULL; }
/* a NUL-terminated copy (free it), or NULL */
static char *ArgString(const ArrayArg *arg)
{
    size_t length = ArgLength(arg);
    char *text = arg && arg->array ? malloc(length + 1) : NULL;
    if (text) {
        memcpy(text, ArgBytes(arg), length);
        text[length] = 0;
    }
    return text;
}

static void RenderEvent(int eventID) { }
void *GetRenderEventFunc(void) { return (void *)RenderEvent; }

/* VectorDocumentProcessor.OpenResultCode / DocumentType */
enum { OPEN_SUCCESS = 0, OPEN_ERROR_WHILE_OPEN_FILE = 2, OPEN_UNKNOWN_FILE_TYPE = 5, OPEN_PAGE_OUT_OF_RANGE = 6 };
enum { DOCUMENT_UNKNOWN, DOCUMENT_PDF };

/* the path is UTF-8 */
int Lib_Parse(const ArrayArg *pathArg, Document **handle, int *pagesCount, int *docType)
{
    int test = 0;
    char *path = ArgString(pathArg);
    int result = path ? Lib_Parse_CStr(path, handle, pagesCount, &test) : 1;
    free(path);
    *docType = result == 0 ? DOCUMENT_PDF : DOCUMENT_UNKNOWN;
    return result == 0 ? OPEN_SUCCESS : result == 1 ? OPEN_ERROR_WHILE_OPEN_FILE : OPEN_UNKNOWN_FILE_TYPE;
}

int Lib_GetPageExtentsByIndex(Document *doc, int pageIdx, float *width, float *height)
{
    Page *page = NULL;
    if (Lib_OpenPage(doc, pageIdx, &page) != 0)
        return OPEN_PAGE_OUT_OF_RANGE;
    return Lib_GetPageExtents(page, width, height);
}

int Lib_ClosePage(Page *page) { return 0; }

/* VectorDocumentProcessor.ImageBufferParams */
typedef struct {
    void *pageHandle;
    int left, top, width, height, rotation, flags;
    void *texturePointer;
    int textureWidth, textureHeight;
    int destX, destY, destWidth, destHeight;
    int renderTimeLimit;
} ImageBufferParams;

typedef struct { unsigned char *pixels; size_t size; } RenderBuffer;

static int AcquireBuffer(RenderBuffer **handle)
{
    *handle = calloc(1, sizeof(RenderBuffer));
    return *handle ? 0 : 1;
}
int Lib_AcquireMarkupsRenderBuffer(RenderBuffer **handle) { return AcquireBuffer(handle); }
int Lib_AcquireDocRenderBuffer(RenderBuffer **handle) { return AcquireBuffer(handle); }
void *Lib_GetRenderBufferPixelsPtr(RenderBuffer *buffer) { return buffer ? buffer->pixels : NULL; }

/* A blank (white, opaque) RGBA image of the asked size: markups leave it transparent. */
static int Clear(RenderBuffer *buffer, const ImageBufferParams *params, int value)
{
    size_t size;
    if (!buffer || params->width <= 0 || params->height <= 0)
        return 1;
    size = (size_t)params->width * (size_t)params->height * 4;
    if (size != buffer->size) {
        free(buffer->pixels);
        buffer->pixels = malloc(size);
        buffer->size = buffer->pixels ? size : 0;
        if (!buffer->pixels)
            return 1;
    }
    memset(buffer->pixels, value, size);
    return 0;
}
int Lib_ClearBuffer(RenderBuffer *buffer, ImageBufferParams *params) { return Clear(buffer, params, 0); }
int Lib_Render(RenderBuffer *buffer, ImageBufferParams *params, int *done) { *done = 1; return Clear(buffer, params, 0xFF); }
int Lib_ContinueRender(RenderBuffer *buffer, int *done) { *done = 1; return 0; }
int Lib_RenderMarkups(RenderBuffer *buffer, ImageBufferParams *params) { return Clear(buffer, params, 0); }
int Lib_RenderMarkupsArray(ImageBufferParams *params, RenderBuffer **buffers, int count)
{
    for (int i = 0; i < count; i++)
        if (Clear(buffers[i], &params[i], 0) != 0)
            return 1;
    return 0;
}
int Lib_RenderMarkupsToBuffer(void *parameters, float pageWidth, float pageHeight, int convertRGBA2BGRA) { return 0; }
int Lib_BlitImageBuffer(RenderBuffer *buffer, int dx, int dy) { return 0; }
int Lib_BlitTwoImageBuffers(RenderBuffer *buffer1, RenderBuffer *buffer2, int dx, int dy) { return 0; }
int Lib_DumpPageSegments(Page *page, void *dstSegmentPoints, int *segmentPointsCount) { *segmentPointsCount = 0; return 0; }

/* markups */
typedef struct { float ratio; } MarkupPage;
typedef struct { int type; } Markup;

int Lib_CreateMarkupPage(float ratio, MarkupPage **page)
{
    *page = malloc(sizeof(MarkupPage));
    if (!*page)
        return 1;
    (*page)->ratio = ratio;
    return 0;
}
int Lib_DestroyMarkupPage(MarkupPage *page) { free(page); return 0; }
int Lib_CreateMarkup(MarkupPage *page, int markupType, Markup **handle)
{
    *handle = malloc(sizeof(Markup));
    if (!*handle)
        return 1;
    (*handle)->type = markupType;
    return 0;
}
int Lib_ClearMarkup(MarkupPage *page, Markup *handle) { free(handle); return 0; }
int Lib_ChangeMarkupOrder(MarkupPage *page, Markup *handle, int pos) { return 0; }
int Lib_UpdateMarkup(MarkupPage *page, Markup *handle, void *markupData) { return 0; }

/* text: no font is rasterised; a line is half an em a character wide and one em high */
static float LineWidth(const char *utf8, float fontSize)
{
    int chars = 0;
    for (const unsigned char *p = (const unsigned char *)utf8; p && *p; p++)
        if ((*p & 0xC0) != 0x80)
            chars++;
    return chars * fontSize * 0.5f;
}
int Lib_GetTextLineExtents(const ArrayArg *utf8Arg, float fontSize, int style, float *width, float *height)
{
    char *utf8 = ArgString(utf8Arg);
    *width = LineWidth(utf8, fontSize);
    free(utf8);
    *height = fontSize;
    return 0;
}
int Lib_GetTextExtents(MarkupPage *page, void *markupData, float *width, float *height) { *width = *height = 0; return 1; }
int Lib_LoadFont(int style, const ArrayArg *data) { return ArgLength(data) ? 0 : 1; }
int Lib_LoadFontFromFile(int style, const ArrayArg *fileNameArg)
{
    char *fileName = ArgString(fileNameArg);
    FILE *f = fileName ? fopen(fileName, "rb") : NULL;
    free(fileName);
    if (!f)
        return 1;
    fclose(f);
    return 0;
}

/* pages have no text, viewports or labels */
int Lib_GetPageTextUtf8(Page *page, const ArrayArg *text, int *bufSize)
{
    if (ArgLength(text) > 0)
        ArgBytes(text)[0] = 0;
    *bufSize = 1;
    return 0;
}
int Lib_GetBboxesOfTextSelections(Page *page, void *selections, void *dstBboxes) { return 1; }
int Lib_GetViewportsCount(Page *page, int *count) { *count = 0; return 0; }
int Lib_GetViewportData(Page *page, int idx, void *viewport) { return 1; }
/* the viewer hands the page: no label is an empty one */
int Lib_GetPageLabel(Page *page, const ArrayArg *sheetName)
{
    if (ArgLength(sheetName) > 0)
        ArgBytes(sheetName)[0] = 0;
    return page ? 0 : 1;
}

/* A page's preview (the viewer hands the page): a blank white PNG of the page's shape (turned by an odd
 * rotation) fitted into the preview size, at each path given; 2 when a PNG can't be written. */
static int WritePreview(const ArrayArg *pathArg, int width, int height)
{
    char *path;
    static void *lib;
    int (*write)(const char *, int, int, int, const void *, int);
    unsigned char *pixels;
    int ok;
    if (!ArgLength(pathArg))
        return 0;
    if (!lib)
        lib = dlopen("libstb.so.0", RTLD_NOW | RTLD_LOCAL);
    write = lib ? (int (*)(const char *, int, int, int, const void *, int))dlsym(lib, "stbi_write_png") : NULL;
    pixels = malloc((size_t)width * height * 3);
    if (!write || !pixels) {
        free(pixels);
        return 2;
    }
    memset(pixels, 0xFF, (size_t)width * height * 3);
    path = ArgString(pathArg);
    ok = write(path, width, height, 3, pixels, width * 3);
    free(path);
    free(pixels);
    return ok ? 0 : 2;
}
int Lib_RenderPreviewAndOCR(Page *page, int rotation, const ArrayArg *thumbPath, const ArrayArg *previewOCRpath, const char *sheetName)
{
    float w, h, scale;
    int width, height, res;
    if (!page || page->width <= 0 || page->height <= 0)
        return 1;
    w = rotation & 1 ? page->height : page->width;
    h = rotation & 1 ? page->width : page->height;
    scale = previewSize[0] / w < previewSize[1] / h ? previewSize[0] / w : previewSize[1] / h;
    width = (int)(w * scale + 0.5f);
    height = (int)(h * scale + 0.5f);
    width = width < 1 ? 1 : width;
    height = height < 1 ? 1 : height;
    res = WritePreview(thumbPath, width, height);
    return res ? res : WritePreview(previewOCRpath, width, height);
}

/* PNG renders to memory need the renderer */
int Lib_RenderToPngWithPreview(void *parameters, int *resultLength, int *resultPreviewLength) { *resultLength = *resultPreviewLength = 0; return 1; }
int Lib_MakePreviewAndEncodeToPNG(void *parameters, int *resultLength, int *resultPreviewLength) { *resultLength = *resultPreviewLength = 0; return 1; }
int Lib_CreatePDFPathFromSVG(const char *content, void *pdfPathObject) { return 1; }
int Lib_DestroyPDFPath(void *handle) { return 0; }

/* export: a new document keeps its pages' sizes (points) and is saved as a PDF of blank pages */
typedef struct { int count; float sizes[4096][2]; } ExportDocument;

int Lib_CreateDocument(ExportDocument **handle)
{
    *handle = calloc(1, sizeof(ExportDocument));
    return *handle ? 0 : 1;
}

static int AddPage(ExportDocument *doc, int idx, float width, float height)
{
    if (!doc || idx != doc->count || doc->count >= 4096)
        return 1;
    doc->sizes[idx][0] = width;
    doc->sizes[idx][1] = height;
    doc->count++;
    return 0;
}

/* width and height in inches */
int Lib_CreatePage(ExportDocument *doc, int idx, float width, float height, void **page)
{
    *page = doc;
    return AddPage(doc, idx, width * 72.0f, height * 72.0f);
}
int Lib_InsertImageIntoPage(void *page, float left, float top, float width, float height, void *data) { return 0; }

int Lib_ImportPage(ExportDocument *doc, int dstPageIdx, Document *srcDoc, void *srcDwfPage, const ArrayArg *srcPath, int srcPageIdx, int rotation, int *pageIdx)
{
    float width = 612, height = 792;
    Page *page = NULL;
    if (srcDoc && Lib_OpenPage(srcDoc, srcPageIdx, &page) == 0)
        Lib_GetPageExtents(page, &width, &height);
    if (rotation & 1) {
        float t = width; width = height; height = t;
    }
    *pageIdx = dstPageIdx;
    return AddPage(doc, dstPageIdx, width, height);
}
int Lib_ImportMarkups(ExportDocument *doc, int dstPageIdx, float aspect, void *markups) { return doc && dstPageIdx < doc->count ? 0 : 1; }

int Lib_SaveDocument(ExportDocument *doc, const ArrayArg *fileNameArg)
{
    char *fileName = ArgString(fileNameArg);
    FILE *f = doc && fileName ? fopen(fileName, "wb") : NULL;
    long *offsets;
    int objects, i;
    free(fileName);
    if (!f)
        return 1;
    objects = 2 + doc->count;
    offsets = calloc(objects + 1, sizeof(long));
    fprintf(f, "%%PDF-1.4\n");
    offsets[1] = ftell(f);
    fprintf(f, "1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
    offsets[2] = ftell(f);
    fprintf(f, "2 0 obj << /Type /Pages /Count %d /Kids [", doc->count);
    for (i = 0; i < doc->count; i++)
        fprintf(f, " %d 0 R", 3 + i);
    fprintf(f, " ] >> endobj\n");
    for (i = 0; i < doc->count; i++) {
        offsets[3 + i] = ftell(f);
        fprintf(f, "%d 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 %.2f %.2f] >> endobj\n", 3 + i, doc->sizes[i][0], doc->sizes[i][1]);
    }
    long xref = ftell(f);
    fprintf(f, "xref\n0 %d\n0000000000 65535 f \n", objects + 1);
    for (i = 1; i <= objects; i++)
        fprintf(f, "%010ld 00000 n \n", offsets[i]);
    fprintf(f, "trailer << /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", objects + 1, xref);
    free(offsets);
    free(doc);
    return fclose(f) == 0 ? 0 : 1;
}
