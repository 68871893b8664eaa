/*
 * Stand-in for Windows Installer's msi.dll, which these machines lack. Built into libmsi.so, which
 * Mono loads for DllImport("msi.dll"). It holds only the functions that WiX DTF's Session and
 * TortaNix.MsiSession call: one property table per session handle, records, messages printed to
 * standard output, and the two list-filling actions the custom actions run. Every property set is
 * printed as a verbose installer log does, so a run shows its results.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR; /* Mono marshals Unicode strings as UTF-16 */
typedef unsigned int UINT;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_FUNCTION_NOT_CALLED 1626

struct property { int session; WCHAR *name; WCHAR *value; struct property *next; };
struct record { int handle; UINT count; WCHAR **fields; struct record *next; };

static struct property *properties;
static struct record *records;
static int next_record = 0x40000000; /* records never share a handle with a session */

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s)
{
    size_t n = wlen(s);
    WCHAR *copy = malloc((n + 1) * sizeof(WCHAR));
    if (n) memcpy(copy, s, n * sizeof(WCHAR));
    copy[n] = 0;
    return copy;
}

static int wequal(const WCHAR *a, const char *b)
{
    size_t i = 0;
    for (; a[i] && b[i]; i++) if (a[i] != (unsigned char)b[i]) return 0;
    return a[i] == 0 && b[i] == 0;
}

/* Prints UTF-16 text (at most n units) as UTF-8. */
static void wprint(const WCHAR *s, size_t n)
{
    for (size_t i = 0; s && i < n && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) putchar((int)c);
        else if (c < 0x800) { putchar(0xC0 | (c >> 6)); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | (c >> 12)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | (c >> 18)); putchar(0x80 | ((c >> 12) & 0x3F)); putchar(0x80 | ((c >> 6) & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

static struct property *find_property(int session, const WCHAR *name)
{
    for (struct property *p = properties; p; p = p->next)
        if (p->session == session && wlen(p->name) == wlen(name) && !memcmp(p->name, name, wlen(name) * sizeof(WCHAR)))
            return p;
    return NULL;
}

static struct record *find_record(int handle)
{
    for (struct record *r = records; r; r = r->next)
        if (r->handle == handle) return r;
    return NULL;
}

/* Immediate custom actions only: not scheduled, rollback or commit. */
int MsiGetMode(int hInstall, UINT iRunMode)
{
    (void)hInstall; (void)iRunMode;
    return 0;
}

/* An unset property reads as "". */
UINT MsiGetPropertyW(int hInstall, const WCHAR *szName, WCHAR *szValueBuf, UINT *pcchValueBuf)
{
    if (!szName) return ERROR_INVALID_PARAMETER;
    struct property *p = find_property(hInstall, szName);
    const WCHAR *value = p ? p->value : NULL;
    UINT length = (UINT)wlen(value);
    if (!szValueBuf || !pcchValueBuf) {
        if (pcchValueBuf) *pcchValueBuf = length;
        return ERROR_SUCCESS;
    }
    UINT room = *pcchValueBuf;
    *pcchValueBuf = length;
    if (room == 0) return ERROR_MORE_DATA;
    UINT copied = length < room ? length : room - 1;
    if (copied) memcpy(szValueBuf, value, copied * sizeof(WCHAR));
    szValueBuf[copied] = 0;
    return length < room ? ERROR_SUCCESS : ERROR_MORE_DATA;
}

/* An empty value removes the property, as Windows Installer does. */
UINT MsiSetPropertyW(int hInstall, const WCHAR *szName, const WCHAR *szValue)
{
    if (!szName || !*szName) return ERROR_INVALID_PARAMETER;
    struct property *p = find_property(hInstall, szName);
    if (!wlen(szValue) && (!p || !wlen(p->value))) return ERROR_SUCCESS;
    fputs("PROPERTY CHANGE: ", stdout);
    if (!wlen(szValue)) {
        fputs("Deleting ", stdout); wprint(szName, wlen(szName)); fputs(" property.\n", stdout);
        free(p->value);
        p->value = wdup(NULL);
    } else if (p) {
        fputs("Modifying ", stdout); wprint(szName, wlen(szName));
        fputs(" property. Its new value: '", stdout); wprint(szValue, wlen(szValue)); fputs("'.\n", stdout);
        free(p->value);
        p->value = wdup(szValue);
    } else {
        fputs("Adding ", stdout); wprint(szName, wlen(szName));
        fputs(" property. Its value is '", stdout); wprint(szValue, wlen(szValue)); fputs("'.\n", stdout);
        p = calloc(1, sizeof *p);
        p->session = hInstall;
        p->name = wdup(szName);
        p->value = wdup(szValue);
        p->next = properties;
        properties = p;
    }
    fflush(stdout);
    return ERROR_SUCCESS;
}

int MsiCreateRecord(UINT cParams)
{
    struct record *r = calloc(1, sizeof *r);
    r->handle = next_record++;
    r->count = cParams;
    r->fields = calloc(cParams + 1, sizeof(WCHAR *));
    r->next = records;
    records = r;
    return r->handle;
}

UINT MsiRecordSetStringW(int hRecord, UINT iField, const WCHAR *szValue)
{
    struct record *r = find_record(hRecord);
    if (!r) return ERROR_INVALID_HANDLE;
    if (iField > r->count) return ERROR_INVALID_PARAMETER;
    free(r->fields[iField]);
    r->fields[iField] = wdup(szValue);
    return ERROR_SUCCESS;
}

UINT MsiRecordGetFieldCount(int hRecord)
{
    struct record *r = find_record(hRecord);
    return r ? r->count : (UINT)-1;
}

/* Prints the message: its template (field 0), else its fields. */
int MsiProcessMessage(int hInstall, int eMessageType, int hRecord)
{
    (void)hInstall;
    struct record *r = find_record(hRecord);
    if (!r) return -1;
    switch ((unsigned)eMessageType & 0xFF000000u) {
    case 0x01000000u: fputs("Error: ", stdout); break;
    case 0x02000000u: fputs("Warning: ", stdout); break;
    default: break;
    }
    if (wlen(r->fields[0])) {
        wprint(r->fields[0], wlen(r->fields[0]));
    } else {
        for (UINT i = 1; i <= r->count; i++) {
            if (i > 1) putchar(' ');
            wprint(r->fields[i], wlen(r->fields[i]));
        }
    }
    putchar('\n');
    fflush(stdout);
    return 0;
}

UINT MsiCloseHandle(int hAny)
{
    for (struct record **link = &records; *link; link = &(*link)->next) {
        struct record *r = *link;
        if (r->handle != hAny) continue;
        *link = r->next;
        for (UINT i = 0; i <= r->count; i++) free(r->fields[i]);
        free(r->fields);
        free(r);
        break;
    }
    return ERROR_SUCCESS;
}

/*
 * PopulateListBox and PopulateComboBox read "PROPERTY|item|item..." from AI_LISTBOX_DATA or
 * AI_COMBOBOX_DATA, print the control's items and write SUCCESS back into that property.
 */
UINT MsiDoActionW(int hInstall, const WCHAR *szAction)
{
    const char *dataName;
    if (!szAction) return ERROR_INVALID_PARAMETER;
    if (wequal(szAction, "PopulateListBox")) dataName = "AI_LISTBOX_DATA";
    else if (wequal(szAction, "PopulateComboBox")) dataName = "AI_COMBOBOX_DATA";
    else {
        fputs("Action not found: ", stdout); wprint(szAction, wlen(szAction)); putchar('\n');
        fflush(stdout);
        return ERROR_FUNCTION_NOT_CALLED;
    }

    WCHAR name[32];
    size_t n = strlen(dataName);
    for (size_t i = 0; i <= n; i++) name[i] = (unsigned char)dataName[i];
    struct property *p = find_property(hInstall, name);
    const WCHAR *data = p ? p->value : NULL;
    size_t length = wlen(data), start = 0;

    wprint(szAction, wlen(szAction)); fputs(": ", stdout);
    for (size_t i = 0; i <= length; i++) {
        if (i < length && data[i] != '|') continue;
        if (start > 0) fputs("  ", stdout);
        wprint(data + start, i - start);
        putchar('\n');
        start = i + 1;
    }
    fflush(stdout);

    WCHAR success[] = { 'S', 'U', 'C', 'C', 'E', 'S', 'S', 0 };
    return MsiSetPropertyW(hInstall, name, success);
}
