/* Stand-in for the Windows registry functions of advapi32.dll that RegistryUtils calls
 * (RegOpenKeyExW, RegQueryValueExW, RegCloseKey), built as libadvapi32.so for Mono on Linux.
 * It reads a registry export file in the plain .reg text form, named by the environment
 * variable REGISTRY_FILE: "[HKEY_LOCAL_MACHINE\Software\Key]" section lines, then
 * "Name"="Value" lines with \\ and \" escapes. Key paths and value names match ignoring case,
 * only string values (REG_SZ) are served, the KEY_WOW64_* access bits are ignored, and without
 * the file the registry is empty. */
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include "../utf16.h"

#define SUCCESS 0
#define FILE_NOT_FOUND 2
#define MORE_DATA 234
#define REG_SZ 1

typedef struct
{
    char path[1024];
} open_key;

/* Copies the quoted text that starts after an opening quote, undoing \\ and \" escapes;
   returns what follows the closing quote, or NULL when there is none. */
static char *unquote(char *text, char *out, size_t out_size)
{
    size_t n = 0;
    for (; *text && *text != '"'; text++)
    {
        if (*text == '\\' && (text[1] == '\\' || text[1] == '"'))
            text++;
        if (n + 1 < out_size)
            out[n++] = *text;
    }
    out[n] = 0;
    return *text ? text + 1 : NULL;
}

/* With no value name: whether the key exists. With one: whether the key holds that
   string value, copied into value. */
static int lookup(const char *key, const char *name, char *value, size_t value_size)
{
    const char *file = getenv("REGISTRY_FILE");
    FILE *registry = file ? fopen(file, "r") : NULL;
    char line[4096], found_name[1024];
    int in_key = 0, found = 0;
    if (!registry)
        return 0;
    while (!found && fgets(line, sizeof line, registry))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '[')
        {
            line[strcspn(line, "]")] = 0;
            in_key = strcasecmp(line + 1, key) == 0;
            found = in_key && !name;
        }
        else if (in_key && name && line[0] == '"')
        {
            char *rest = unquote(line + 1, found_name, sizeof found_name);
            if (rest && strncmp(rest, "=\"", 2) == 0 && strcasecmp(found_name, name) == 0)
                found = unquote(rest + 2, value, value_size) != NULL;
        }
    }
    fclose(registry);
    return found;
}

int RegOpenKeyExW(uintptr_t hKey, const uint16_t *subKey, uint32_t options, int32_t sam, uintptr_t *phkResult)
{
    const char *root = hKey == 0x80000002u ? "HKEY_LOCAL_MACHINE" : hKey == 0x80000001u ? "HKEY_CURRENT_USER" : NULL;
    char sub_key[900];
    open_key *key;
    if (!root || !utf16_to_utf8(subKey, sub_key, sizeof sub_key))
        return FILE_NOT_FOUND;
    key = malloc(sizeof *key);
    snprintf(key->path, sizeof key->path, *sub_key ? "%s\\%s" : "%s", root, sub_key);
    if (!lookup(key->path, NULL, NULL, 0))
    {
        free(key);
        return FILE_NOT_FOUND;
    }
    *phkResult = (uintptr_t)key;
    return SUCCESS;
}

int RegQueryValueExW(uintptr_t hKey, const uint16_t *lpValueName, int32_t lpReserved, uint32_t *lpType, uint16_t *lpData, uint32_t *lpcbData)
{
    char name[1024], value[4096];
    uint16_t wide[4096];
    size_t bytes;
    if (!utf16_to_utf8(lpValueName, name, sizeof name) || !lookup(((open_key *)hKey)->path, name, value, sizeof value))
        return FILE_NOT_FOUND;
    bytes = utf8_to_utf16(value, wide, sizeof wide);
    *lpType = REG_SZ;
    if (bytes > *lpcbData)
    {
        *lpcbData = bytes;
        return MORE_DATA;
    }
    memcpy(lpData, wide, bytes);
    *lpcbData = bytes;
    return SUCCESS;
}

int RegCloseKey(uintptr_t hKey)
{
    free((open_key *)hKey);
    return SUCCESS;
}
