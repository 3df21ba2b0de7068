/*
 * Stand-in for the Windows registry, which these machines lack. It exports the three advapi32
 * calls that IISCfg7 declares: RegOpenKeyExW, RegEnumValueW and RegCloseKey. Strings are UTF-16,
 * as CharSet.Unicode passes them. The registry is a folder named by the environment variable
 * REGISTRY_ROOT: the key HKEY_LOCAL_MACHINE\A\B is the folder HKEY_LOCAL_MACHINE/A/B below it, and
 * each file in a key's folder is a value of that key, named as the file.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define HKEY_LOCAL_MACHINE 0x80000002u

typedef struct
{
    char path[4096];
} RegKey;

/* Appends a UTF-16 string to Out as UTF-8, with backslashes turned into slashes. */
static void AppendUtf8(char *Out, size_t Size, const uint16_t *In)
{
    size_t n = strlen(Out);
    for (; *In != 0 && n + 4 < Size; In++)
    {
        uint32_t c = *In;
        if (c >= 0xD800 && c < 0xDC00 && In[1] >= 0xDC00 && In[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++In - 0xDC00);
        }
        if (c == '\\')
        {
            Out[n++] = '/';
        }
        else if (c < 0x80)
        {
            Out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            Out[n++] = (char)(0xC0 | (c >> 6));
            Out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            Out[n++] = (char)(0xE0 | (c >> 12));
            Out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            Out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            Out[n++] = (char)(0xF0 | (c >> 18));
            Out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            Out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            Out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    Out[n] = 0;
}

/* Writes a UTF-8 string to Out as UTF-16; returns its length in UTF-16 characters. */
static uint32_t ToUtf16(uint16_t *Out, uint32_t Size, const unsigned char *In)
{
    uint32_t n = 0;
    while (*In != 0)
    {
        uint32_t c = *In++;
        if (c >= 0xF0)
        {
            c = ((c & 0x07) << 18) | ((In[0] & 0x3F) << 12) | ((In[1] & 0x3F) << 6) | (In[2] & 0x3F);
            In += 3;
        }
        else if (c >= 0xE0)
        {
            c = ((c & 0x0F) << 12) | ((In[0] & 0x3F) << 6) | (In[1] & 0x3F);
            In += 2;
        }
        else if (c >= 0xC0)
        {
            c = ((c & 0x1F) << 6) | (In[0] & 0x3F);
            In += 1;
        }
        if (c >= 0x10000)
        {
            if (n < Size)
            {
                Out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            }
            n++;
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        if (n < Size)
        {
            Out[n] = (uint16_t)c;
        }
        n++;
    }
    return n;
}

static int IsValue(const struct dirent *Entry)
{
    return Entry->d_type == DT_REG;
}

static int ByName(const struct dirent **A, const struct dirent **B)
{
    return strcmp((*A)->d_name, (*B)->d_name);
}

int RegOpenKeyExW(void *hKey, const uint16_t *subKey, int32_t ulOptions, int32_t samDesired, void **hkResult)
{
    const char *root = getenv("REGISTRY_ROOT");
    RegKey *key;
    DIR *dir;
    *hkResult = NULL;
    if ((uint32_t)(uintptr_t)hKey != HKEY_LOCAL_MACHINE)
    {
        return ERROR_INVALID_HANDLE;
    }
    if (root == NULL)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    key = calloc(1, sizeof(RegKey));
    strncpy(key->path, root, sizeof(key->path) - 64);
    strcat(key->path, "/HKEY_LOCAL_MACHINE/");
    AppendUtf8(key->path, sizeof(key->path), subKey);
    dir = opendir(key->path);
    if (dir == NULL)
    {
        free(key);
        return ERROR_FILE_NOT_FOUND;
    }
    closedir(dir);
    *hkResult = key;
    return ERROR_SUCCESS;
}

/* Gives the name of the value at dwIndex, in name order; lpcValueName counts characters. */
int RegEnumValueW(void *hKey, uint32_t dwIndex, uint16_t *lpValueName, uint32_t *lpcValueName,
                  void *lpReserved, void *lpType, void *lpData, void *lpcbData)
{
    RegKey *key = hKey;
    struct dirent **entries;
    int count = scandir(key->path, &entries, IsValue, ByName);
    int result = ERROR_NO_MORE_ITEMS;
    if (count < 0)
    {
        return ERROR_FILE_NOT_FOUND;
    }
    if (dwIndex < (uint32_t)count)
    {
        uint32_t length = ToUtf16(lpValueName, *lpcValueName, (const unsigned char *)entries[dwIndex]->d_name);
        if (length < *lpcValueName)
        {
            lpValueName[length] = 0;
            *lpcValueName = length;
            result = ERROR_SUCCESS;
        }
        else
        {
            result = ERROR_MORE_DATA;
        }
    }
    for (int i = 0; i < count; i++)
    {
        free(entries[i]);
    }
    free(entries);
    return result;
}

int RegCloseKey(void *hKey)
{
    free(hKey);
    return ERROR_SUCCESS;
}
