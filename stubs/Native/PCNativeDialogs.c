/* Stand-in for PCNativeDialogs.dll, the Windows file, folder, save, video, export and colour
 * dialogs that the viewer's NativeDialogs P/Invokes. There is no window system dialog here: the
 * host's answer is the setting NATIVE_DIALOG_ANSWER (environment), a path (for a colour, a number
 * 0xRRGGBB). Set, each dialog calls its callback at once as if the user chose that answer; unset,
 * as if the user cancelled. Strings go both ways as UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void (*LogCallback)(const uint16_t *message);
typedef void (*FolderSelected)(int state, const uint16_t *folderPath);
typedef void (*FilesSelected)(int fileCount, const uint16_t **filePaths, int state);
typedef void (*ItemSaveSelected)(int state, const uint16_t *path);
typedef void (*FileSelected)(int approved, const uint16_t *fullPath, uint32_t extensionIndex);
typedef void (*VideoSelected)(int state, const uint16_t *folderPath, const uint16_t *quality);
typedef void (*ExportToExe)(int state, const uint16_t *folderPath, int exportIssues);
typedef void (*ColorSelected)(int approved, int color);

static LogCallback logCallback;
static uint16_t answer[4096];
static const uint16_t empty[1];

/* The answer as UTF-16 (from UTF-8), or NULL when no answer is set. */
static const uint16_t *Answer(void)
{
    const unsigned char *s = (const unsigned char *)getenv("NATIVE_DIALOG_ANSWER");
    size_t n = 0;
    if (!s || !*s)
        return NULL;
    while (*s && n + 2 < sizeof(answer) / sizeof(answer[0])) {
        uint32_t c = *s++;
        if (c >= 0xF0 && s[0] && s[1] && s[2]) { c = ((c & 7) << 18) | ((s[0] & 63) << 12) | ((s[1] & 63) << 6) | (s[2] & 63); s += 3; }
        else if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 15) << 12) | ((s[0] & 63) << 6) | (s[1] & 63); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 31) << 6) | (s[0] & 63); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; answer[n++] = (uint16_t)(0xD800 + (c >> 10)); c = 0xDC00 + (c & 0x3FF); }
        answer[n++] = (uint16_t)c;
    }
    answer[n] = 0;
    return answer;
}

void SetLogCallback(LogCallback callback) { logCallback = callback; }

void _openSelectFolderDialog(FolderSelected callback, const uint16_t *parentWindowName, const uint16_t *defaultFolder)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty);
}

void _openSelectMacAppFolderDialog(ExportToExe callback, const uint16_t *parentWindowName, const uint16_t *defaultFolder, int exportIssues)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty, exportIssues);
}

void _openSelectFileDialog(FilesSelected callback, const uint16_t **filterNames, const uint16_t **filterValues, int filterCount, int allowMultiSelect, const uint16_t *parentWindowName)
{
    const uint16_t *a = Answer();
    const uint16_t *paths[1] = { a };
    callback(a ? 1 : 0, paths, a != NULL);
}

void _openSaveFileDialog(ItemSaveSelected callback, const uint16_t *tempName, const uint16_t *filter, const uint16_t *defaultExtension, const uint16_t *parentWindowName)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty);
}

void PC_ShowSaveFileDialog(FileSelected callback, const uint16_t *title, const uint16_t *defaultFileName, const uint16_t *filter, uint32_t defaultFilterIndex, void *parentWindow)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty, defaultFilterIndex);
}

void PC_ShowSaveIfcDialog(FileSelected callback, const uint16_t *title, const uint16_t *defaultFileName, uint32_t defaultFilterIndex, void *parentWindow, const uint16_t **localizations)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty, defaultFilterIndex);
}

void _openSaveVideoDialog(VideoSelected callback, const uint16_t *tempName, const uint16_t *filter, int selectedQualityID, const uint16_t *parentWindowName, const uint16_t *selectedExtension, const uint16_t **quality, int qualityCount, const uint16_t **localizations)
{
    const uint16_t *a = Answer();
    const uint16_t *q = selectedQualityID >= 0 && selectedQualityID < qualityCount ? quality[selectedQualityID] : empty;
    callback(a != NULL, a ? a : empty, q);
}

void _openExportToExeDialog(ExportToExe callback, const uint16_t *tempName, const uint16_t *filter, int exportIssuesPicked, const uint16_t *parentWindowName, const uint16_t *selectedExtension, const uint16_t **localizations)
{
    const uint16_t *a = Answer();
    callback(a != NULL, a ? a : empty, exportIssuesPicked);
}

void _openSystemColorPicker(ColorSelected callback, const uint16_t *parentWindowName)
{
    const char *s = getenv("NATIVE_DIALOG_ANSWER");
    callback(s && *s, s && *s ? (int)strtol(s, NULL, 0) : 0);
}
