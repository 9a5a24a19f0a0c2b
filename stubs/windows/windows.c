/*
 * Stand-in for the Windows API functions AlvoNia.exe calls, for running it under Mono on Linux.
 * Each gives Windows' plain answer on a computer where nothing is registered: no effect, no
 * console, no rounded corners, no known folder, nothing signed. Windows Installer's products are
 * the one thing kept, as Windows keeps them: msi.dll answers from the products file that the
 * msiexec.exe stand-in writes, <LocalAppData>/WindowsInstaller/products.txt, one line a product:
 * its upgrade code, product code and version. The start script maps the DLL names to this library.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef int32_t BOOL;
typedef uint32_t UINT;
typedef void *HANDLE;

/* kernel32 */
BOOL AttachConsole(int32_t process) { return 0; }

/* gdi32: the font stays in the private collection WinForms draws with. */
HANDLE AddFontMemResourceEx(void *font, UINT length, void *reserved, UINT *fonts) { *fonts = 0; return 0; }
HANDLE CreateCompatibleDC(HANDLE dc) { return 0; }
HANDLE SelectObject(HANDLE dc, HANDLE value) { return 0; }
BOOL DeleteObject(HANDLE value) { return 1; }
BOOL DeleteDC(HANDLE dc) { return 1; }

/* dwmapi: no desktop composition to ask. */
int32_t DwmSetWindowAttribute(HANDLE window, int32_t attribute, void *value, int32_t size) { return (int32_t)0x80263001; }

/* user32 */
BOOL SystemParametersInfo(UINT action, UINT param, void *value, UINT winIni) { return 0; }
BOOL SystemParametersInfoA(UINT action, UINT param, void *value, UINT winIni) { return 0; }
BOOL SystemParametersInfoW(UINT action, UINT param, void *value, UINT winIni) { return 0; }
BOOL UpdateLayeredWindow(HANDLE w, HANDLE s, void *at, void *size, HANDLE src, void *from, UINT key, void *blend, UINT flags) { return 0; }
BOOL ShowWindow(HANDLE window, int32_t command) { return 0; }
HANDLE GetDC(HANDLE window) { return 0; }
int32_t ReleaseDC(HANDLE window, HANDLE dc) { return 0; }

/* shell32: E_FAIL, so the profile's Downloads folder is used. */
int32_t SHGetKnownFolderPath(void *folder, UINT flags, HANDLE token, void **path) { *path = 0; return (int32_t)0x80004005; }

/* msi: LocalAppData is where Mono puts it, $XDG_DATA_HOME or ~/.local/share. */
static FILE *Products(void)
{
    char path[4096];
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data) snprintf(path, sizeof path, "%s/WindowsInstaller/products.txt", data);
    else snprintf(path, sizeof path, "%s/.local/share/WindowsInstaller/products.txt", getenv("HOME") ? getenv("HOME") : "");
    return fopen(path, "r");
}

/* The UTF-16 strings the Unicode functions take and give; codes and versions are ASCII. */
static void Narrow(const uint16_t *from, char *to, size_t size)
{
    size_t at = 0;
    while (from && from[at] && at + 1 < size) { to[at] = (char)from[at]; at++; }
    to[at] = 0;
}

static void Widen(const char *from, uint16_t *to)
{
    do *to++ = (uint8_t)*from; while (*from++);
}

/* The line that matches the code in the given field (0 the upgrade code, 1 the product code), the
   index-th such; its three fields in upgrade, product and version. */
static int Find(int field, const char *code, UINT index, char *upgrade, char *product, char *version)
{
    char line[512];
    int found = 0;
    FILE *products = Products();
    if (!products) return 0;
    while (!found && fgets(line, sizeof line, products))
        found = sscanf(line, "%63s %63s %63s", upgrade, product, version) == 3
                && strcasecmp(field == 0 ? upgrade : product, code) == 0 && index-- == 0;
    fclose(products);
    return found;
}

/* ERROR_UNKNOWN_PRODUCT, ERROR_UNKNOWN_PROPERTY, ERROR_MORE_DATA; the length in characters. */
UINT MsiGetProductInfoW(const uint16_t *product, const uint16_t *property, uint16_t *value, UINT *length)
{
    char code[64], name[64], upgrade[64], found[64], version[64];
    Narrow(product, code, sizeof code);
    Narrow(property, name, sizeof name);
    if (!Find(1, code, 0, upgrade, found, version)) return 1605;
    if (strcmp(name, "VersionString") != 0) return 1608;
    UINT size = length ? *length : 0;
    if (length) *length = (UINT)strlen(version);
    if (!value) return 0;
    if (size <= strlen(version)) return 234;
    Widen(version, value);
    return 0;
}

UINT MsiGetProductInfo(const uint16_t *product, const uint16_t *property, uint16_t *value, UINT *length) { return MsiGetProductInfoW(product, property, value, length); }

/* The index-th product code registered under the upgrade code, or ERROR_NO_MORE_ITEMS. */
UINT MsiEnumRelatedProductsW(const uint16_t *upgradeCode, UINT reserved, UINT index, uint16_t *product)
{
    char code[64], upgrade[64], found[64], version[64];
    Narrow(upgradeCode, code, sizeof code);
    if (!Find(0, code, index, upgrade, found, version)) return 259;
    found[38] = 0;
    Widen(found, product);
    return 0;
}

UINT MsiEnumRelatedProducts(const uint16_t *upgradeCode, UINT reserved, UINT index, uint16_t *product) { return MsiEnumRelatedProductsW(upgradeCode, reserved, index, product); }

/* wintrust: TRUST_E_NOSIGNATURE. */
int32_t WinVerifyTrust(HANDLE window, void *action, void *data) { return (int32_t)0x800B0100; }
