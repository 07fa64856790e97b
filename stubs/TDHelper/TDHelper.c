/*
 * Stand-in for the product's native helper TDHelper.dll, built as libTDHelper.so.
 * Only the calls that TDLoc and TDSimChk make: profile reads from <profile>.ini in the working
 * directory, under the rules of the Windows calls they are named after, and the product
 * service's two calls (the service is not here). Strings are UTF-16, as the callers'
 * DllImports use CharSet.Unicode.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

typedef uint16_t WCHAR;

/* Narrows a UTF-16 name to bytes; the profile's names are ASCII. */
static void narrow(const WCHAR *ws, char *out, size_t size)
{
    size_t i = 0;
    for (; ws && ws[i] && i + 1 < size; i++)
        out[i] = (char)ws[i];
    out[i] = '\0';
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        end--;
    *end = '\0';
    return s;
}

/* Copies the value of key in [section] of <profile>.ini into value; 0 when the file, section
   or key is missing. Names match without regard to case. */
static int read_profile(const WCHAR *section, const WCHAR *key, const WCHAR *profile,
                        char *value, size_t size)
{
    char sec[256], k[256], path[512], line[1024];
    int in_section = 0, found = 0;
    FILE *f;

    narrow(section, sec, sizeof sec);
    narrow(key, k, sizeof k);
    narrow(profile, path, sizeof path - 4);
    strcat(path, ".ini");
    f = fopen(path, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close) {
                *close = '\0';
                in_section = strcasecmp(trim(s + 1), sec) == 0;
            }
        } else if (in_section && (eq = strchr(s, '=')) != NULL) {
            *eq = '\0';
            if (strcasecmp(trim(s), k) == 0) {
                snprintf(value, size, "%s", trim(eq + 1));
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

/* The leading decimal digits of the value, or nDefault when there is no such key. */
uint32_t TDGetPrivateProfileInt(const WCHAR *lpAppName, const WCHAR *lpKeyName, int32_t nDefault,
                                const WCHAR *lpFileName)
{
    char value[1024];
    const char *p;
    uint32_t n = 0;

    if (!read_profile(lpAppName, lpKeyName, lpFileName, value, sizeof value))
        return (uint32_t)nDefault;
    for (p = value; isdigit((unsigned char)*p); p++)
        n = n * 10 + (uint32_t)(*p - '0');
    return n;
}

/* Copies at most nSize - 1 characters of the value, or of lpDefault when there is no such key,
   and returns the count copied. */
uint32_t TDGetPrivateProfileString(const WCHAR *lpAppName, const WCHAR *lpKeyName,
                                   const WCHAR *lpDefault, WCHAR *lpReturnedString,
                                   uint32_t nSize, const WCHAR *lpFileName)
{
    char value[1024];
    uint32_t i = 0;

    if (!lpReturnedString || nSize == 0)
        return 0;
    if (read_profile(lpAppName, lpKeyName, lpFileName, value, sizeof value)) {
        for (; value[i] && i + 1 < nSize; i++)
            lpReturnedString[i] = (unsigned char)value[i];
    } else {
        for (; lpDefault && lpDefault[i] && i + 1 < nSize; i++)
            lpReturnedString[i] = lpDefault[i];
    }
    lpReturnedString[i] = 0;
    return i;
}

/* The agent service that owns this event is not here: 0 is failure. */
int32_t TDSVC_CreateEventForAgentSettingsUpdate(const WCHAR *lpszName, int32_t bCreate)
{
    (void)lpszName;
    (void)bCreate;
    return 0;
}

/* The service's geofence action is not rebuilt: the request is logged to TDHelper.log. */
int32_t TDSVC_ExecuteGeofenceAction(void)
{
    char stamp[32];
    time_t now = time(NULL);
    FILE *f = fopen("TDHelper.log", "a");

    if (!f)
        return 0;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(f, "%s ExecuteGeofenceAction\n", stamp);
    fclose(f);
    return 0;
}
