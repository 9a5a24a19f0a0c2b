/*
 * Stand-in for the Windows API functions AlvoNia.exe calls, for running it under Mono on Linux.
 * Each gives Windows' plain answer on a computer where nothing is registered: no effect, no
 * console, no rounded corners, no known folder, no Windows Installer products, nothing signed.
 * The start script maps the DLL names to this library.
 */
#include <stdint.h>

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

/* msi: ERROR_UNKNOWN_PRODUCT and ERROR_NO_MORE_ITEMS. */
UINT MsiGetProductInfo(void *product, void *property, void *value, UINT *length) { return 1605; }
UINT MsiGetProductInfoW(void *product, void *property, void *value, UINT *length) { return 1605; }
UINT MsiEnumRelatedProducts(void *upgradeCode, UINT reserved, UINT index, void *product) { return 259; }
UINT MsiEnumRelatedProductsW(void *upgradeCode, UINT reserved, UINT index, void *product) { return 259; }

/* wintrust: TRUST_E_NOSIGNATURE. */
int32_t WinVerifyTrust(HANDLE window, void *action, void *data) { return (int32_t)0x800B0100; }
