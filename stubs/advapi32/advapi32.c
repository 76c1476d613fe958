/* Stand-in for advapi32.dll's RegOpenKeyExW and RegCloseKey, for Linux, which has no Windows
 * registry. It opens a key of Mono's registry store, the one that Microsoft.Win32.Registry writes
 * under Mono: the folder MONO_REGISTRY_PATH names, else /etc/mono/registry, with a lower-case
 * folder for each key. Built by the installer's project as libadvapi32.so beside its exe. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define HKEY_LOCAL_MACHINE 0x80000002u

int RegOpenKeyExW(uintptr_t key, const uint16_t *sub_key, uint32_t options, int sam, uintptr_t *result)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char path[4096];
    size_t n;
    struct stat st;

    if (key != HKEY_LOCAL_MACHINE)
        return ERROR_FILE_NOT_FOUND;
    n = snprintf(path, sizeof path, "%s/LocalMachine/", store ? store : "/etc/mono/registry");
    if (n >= sizeof path)
        return ERROR_FILE_NOT_FOUND;
    for (; *sub_key && n < sizeof path - 1; sub_key++)
        path[n++] = *sub_key == '\\' ? '/' : (char)tolower(*sub_key & 0xff);
    path[n] = 0;
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_FILE_NOT_FOUND;
    *result = key;
    return ERROR_SUCCESS;
}

/* RegOpenKeyExW hands back the root key itself, so there is nothing to release. */
int RegCloseKey(uintptr_t key)
{
    return ERROR_SUCCESS;
}
