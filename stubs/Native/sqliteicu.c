/* Stand-in for sqliteicu.dll, the viewer's SQLite build with the ICU extension and carray. The
 * SQLite that the viewer gets from sqlite-net-pcl is another library (e_sqlite3), so
 * sqlite3IcuInit registers on the connection, through that library, the SQL functions that the
 * property search calls (ralveto Search): Eq, Contains and Wildcard (* and ?) of a value and an
 * argument, each also with the suffixes C, D, W (in that order) that first transliterate the value
 * as below (the argument comes transliterated), and LasD, a value id read as a double's bits.
 * No SQL of the product calls carray: sqlite3CarrayInit registers nothing. Both answer SQLITE_OK (0).
 * The transliterators hand on to ICU (Debian's libicu): C folds case, D removes diacritics, W folds
 * full-width forms to half-width, and the combined ones apply those in turn; each rewrites the
 * UTF-16 string in place within its capacity (in UTF-16 units, the terminating zero included). */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <unicode/utrans.h>
#include <unicode/ustring.h>

#define CASE "Lower;"
#define DIACRITICS "NFD; [:Nonspacing Mark:] Remove; NFC;"
#define WIDTH "Fullwidth-Halfwidth;"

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

/* the e_sqlite3 functions used here, looked up in the library the viewer loaded */
static int (*create_function)(void *, const char *, int, int, void *, void (*)(void *, int, void **), void *, void *, void *);
static void *(*user_data)(void *);
static const void *(*value_text16)(void *);
static long long (*value_int64)(void *);
static void (*result_int)(void *, int);
static void (*result_double)(void *, double);

typedef void (*Transliterator)(UChar *, int);

/* a copy of the value's text, transliterated when the function's name asks for it (free it) */
static UChar *Text(void *value, Transliterator t)
{
    const UChar *text = value_text16(value);
    if (!text) return NULL;
    int capacity = 2 * u_strlen(text) + 16;
    UChar *copy = malloc(capacity * sizeof(UChar));
    u_strcpy(copy, text);
    if (t) t(copy, capacity);
    return copy;
}

static int Glob(const UChar *s, const UChar *p)
{
    if (!*p) return !*s;
    if (*p == '*') return Glob(s, p + 1) || (*s && Glob(s + 1, p));
    return *s && (*p == '?' || *p == *s) && Glob(s + 1, p + 1);
}

static void Match(void *context, void **args, int how)
{
    UChar *value = Text(args[0], (Transliterator)user_data(context)), *arg = Text(args[1], NULL);
    int result = 0;
    if (value && arg)
        result = how == 0 ? u_strcmp(value, arg) == 0 : how == 1 ? u_strstr(value, arg) != NULL : Glob(value, arg);
    free(value);
    free(arg);
    result_int(context, result);
}

static void Eq(void *context, int n, void **args) { Match(context, args, 0); }
static void Contains(void *context, int n, void **args) { Match(context, args, 1); }
static void Wildcard(void *context, int n, void **args) { Match(context, args, 2); }

static void LasD(void *context, int n, void **args)
{
    long long bits = value_int64(args[0]);
    double value;
    memcpy(&value, &bits, sizeof value);
    result_double(context, value);
}

int sqlite3IcuInit(void *db)
{
    void *sqlite = dlopen("libe_sqlite3.so", RTLD_LAZY | RTLD_NOLOAD);
    if (!sqlite) return 0;
    create_function = dlsym(sqlite, "sqlite3_create_function_v2");
    user_data = dlsym(sqlite, "sqlite3_user_data");
    value_text16 = dlsym(sqlite, "sqlite3_value_text16");
    value_int64 = dlsym(sqlite, "sqlite3_value_int64");
    result_int = dlsym(sqlite, "sqlite3_result_int");
    result_double = dlsym(sqlite, "sqlite3_result_double");
    static const char *suffixes[] = { "", "C", "D", "W", "CD", "CW", "DW", "CDW" };
    Transliterator transliterators[] = { NULL, sqlite3IcuTransliteratorC, sqlite3IcuTransliteratorD, sqlite3IcuTransliteratorW,
        sqlite3IcuTransliteratorCD, sqlite3IcuTransliteratorCW, sqlite3IcuTransliteratorDW, sqlite3IcuTransliteratorCDW };
    const int utf16 = 4, deterministic = 0x800;
    for (int i = 0; i < 8; i++) {
        char name[32];
        strcpy(name, "Eq"); strcat(name, suffixes[i]);
        create_function(db, name, 2, utf16 | deterministic, transliterators[i], Eq, NULL, NULL, NULL);
        strcpy(name, "Contains"); strcat(name, suffixes[i]);
        create_function(db, name, 2, utf16 | deterministic, transliterators[i], Contains, NULL, NULL, NULL);
        strcpy(name, "Wildcard"); strcat(name, suffixes[i]);
        create_function(db, name, 2, utf16 | deterministic, transliterators[i], Wildcard, NULL, NULL, NULL);
    }
    create_function(db, "LasD", 1, utf16 | deterministic, NULL, LasD, NULL, NULL, NULL);
    return 0;
}
