/*
 * Stand-in for the three advapi32.dll functions that RegQuery imports (RegOpenKeyExW,
 * RegQueryInfoKeyW, RegCloseKey), built off Windows into libadvapi32.so beside the program.
 * It reads Mono's file registry: HKEY_LOCAL_MACHINE is $MONO_REGISTRY_PATH/LocalMachine, one
 * folder a key (stored lower-case), its values in values.xml. A key's last write time is the
 * modification time of its values.xml, or of its folder when it has none. A missing key gives
 * ERROR_FILE_NOT_FOUND, as Windows does.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define HKEY_LOCAL_MACHINE ((uintptr_t)0x80000002u)
/* Seconds from 1601-01-01 (FILETIME's start) to 1970-01-01. */
#define EPOCH_DIFF 11644473600LL

typedef struct { char path[4096]; } key_t_;

/* Appends the UTF-16 name as lower-case UTF-8, with '\' as '/'. */
static int append_name(char *out, size_t size, const uint16_t *name)
{
    size_t n = strlen(out);
    for (; name && *name; name++) {
        uint32_t c = *name;
        if (c >= 0xD800 && c <= 0xDBFF && name[1] >= 0xDC00 && name[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (name[1] - 0xDC00);
            name++;
        }
        if (c == '\\') c = '/';
        else if (c >= 'A' && c <= 'Z') c += 'a' - 'A';
        if (n + 5 >= size) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return 1;
}

int32_t RegOpenKeyExW(uintptr_t hKey, const uint16_t *lpSubKey, uint32_t ulOptions, uint32_t samDesired, uintptr_t *phkResult)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    struct stat st;
    key_t_ *key;

    (void)ulOptions;
    (void)samDesired;
    if (hKey != HKEY_LOCAL_MACHINE || root == NULL)
        return ERROR_FILE_NOT_FOUND;
    key = malloc(sizeof(key_t_));
    if (key == NULL)
        return ERROR_FILE_NOT_FOUND;
    snprintf(key->path, sizeof(key->path), "%s/LocalMachine/", root);
    if (!append_name(key->path, sizeof(key->path), lpSubKey) || stat(key->path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(key);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = (uintptr_t)key;
    return ERROR_SUCCESS;
}

/* Only the last write time is given; RegQuery passes NULL for every other field. */
int32_t RegQueryInfoKeyW(uintptr_t hKey, void *lpClass, void *lpcchClass, void *lpReserved, void *lpcSubKeys,
    void *lpcbMaxSubKeyLen, void *lpcbMaxClassLen, void *lpcValues, void *lpcbMaxValueNameLen, void *lpcbMaxValueLen,
    void *lpcbSecurityDescriptor, int64_t *lpftLastWriteTime)
{
    key_t_ *key = (key_t_ *)hKey;
    char values[4096 + 16];
    struct stat st;

    if (key == NULL || hKey == HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    snprintf(values, sizeof(values), "%s/values.xml", key->path);
    if (stat(values, &st) != 0 && stat(key->path, &st) != 0)
        return ERROR_FILE_NOT_FOUND;
    if (lpftLastWriteTime)
        *lpftLastWriteTime = ((int64_t)st.st_mtim.tv_sec + EPOCH_DIFF) * 10000000LL + st.st_mtim.tv_nsec / 100;
    return ERROR_SUCCESS;
}

int32_t RegCloseKey(uintptr_t hKey)
{
    if (hKey == 0 || hKey == HKEY_LOCAL_MACHINE)
        return ERROR_INVALID_HANDLE;
    free((key_t_ *)hKey);
    return ERROR_SUCCESS;
}
