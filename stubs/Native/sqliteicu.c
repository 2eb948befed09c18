/* Stand-in for sqliteicu.dll, the viewer's SQLite build with the ICU extension and carray. The
 * SQLite that the viewer gets from sqlite-net-pcl is another library, and no SQL of the product
 * calls the ICU functions or carray, so sqlite3IcuInit and sqlite3CarrayInit register nothing and
 * answer SQLITE_OK (0). The transliterators that the property search uses hand on to ICU (Debian's
 * libicu): C folds case, D removes diacritics, W folds full-width forms to half-width, and the
 * combined ones apply those in turn; each rewrites the UTF-16 string in place within its capacity
 * (in UTF-16 units, the terminating zero included). */
#include <unicode/utrans.h>
#include <unicode/ustring.h>

#define CASE "Lower;"
#define DIACRITICS "NFD; [:Nonspacing Mark:] Remove; NFC;"
#define WIDTH "Fullwidth-Halfwidth;"

int sqlite3IcuInit(void *db) { return 0; }
int sqlite3CarrayInit(void *db) { return 0; }

static void Transliterate(const char *rules, UTransliterator **cache, UChar *str, int capacity)
{
    UErrorCode status = U_ZERO_ERROR;
    if (!*cache) {
        UChar id[128];
        u_uastrcpy(id, rules);
        *cache = utrans_openU(id, -1, UTRANS_FORWARD, NULL, 0, NULL, &status);
        if (U_FAILURE(status)) { *cache = NULL; return; }
    }
    int32_t length = u_strlen(str), limit = length;
    utrans_transUChars(*cache, str, &length, capacity, 0, &limit, &status);
    if (U_SUCCESS(status) && length < capacity)
        str[length] = 0;
}

#define TRANSLITERATOR(name, rules) \
    void sqlite3IcuTransliterator##name(UChar *str, int capacity) \
    { static UTransliterator *t; Transliterate(rules, &t, str, capacity); }

TRANSLITERATOR(C, CASE)
TRANSLITERATOR(D, DIACRITICS)
TRANSLITERATOR(W, WIDTH)
TRANSLITERATOR(CD, CASE DIACRITICS)
TRANSLITERATOR(CDW, CASE DIACRITICS WIDTH)
TRANSLITERATOR(CW, CASE WIDTH)
TRANSLITERATOR(DW, DIACRITICS WIDTH)
