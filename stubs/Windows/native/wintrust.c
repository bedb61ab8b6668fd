/* Stand-in for wintrust.dll's WinVerifyTrust, built as a shared library under that DLL's name.
 * This host has no Authenticode trust provider and no trusted code-signing roots, so no file is
 * ever trusted: a file without an embedded signature (not a PE image, or one whose certificate
 * table is empty) gives TRUST_E_NOSIGNATURE, a signed one TRUST_E_SUBJECT_NOT_TRUSTED. The close
 * action has no state to release. Paths arrive as UTF-16. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_SUBJECT_NOT_TRUSTED 0x800B0004u
#define WTD_STATEACTION_CLOSE 2

typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; } WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData; uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks; uint32_t dwUnionChoice; WINTRUST_FILE_INFO *pFile; uint32_t dwStateAction;
    void *hWVTStateData; void *pwszURLReference; uint32_t dwProvFlags; uint32_t dwUIContext; void *pSignatureSettings;
} WINTRUST_DATA;

static int has_certificate_table(FILE *file)
{
    unsigned char dos[64], pe[24 + 240];
    if (fread(dos, 1, sizeof dos, file) != sizeof dos || dos[0] != 'M' || dos[1] != 'Z')
        return 0;
    uint32_t peOffset = dos[60] | dos[61] << 8 | dos[62] << 16 | (uint32_t)dos[63] << 24;
    if (fseek(file, (long)peOffset, SEEK_SET) != 0 || fread(pe, 1, sizeof pe, file) < 24 + 96)
        return 0;
    if (memcmp(pe, "PE\0\0", 4) != 0)
        return 0;
    /* The optional header follows the 24-byte file header; the certificate table is data
     * directory 4, at offset 128 (PE32) or 144 (PE32+) of the optional header. */
    uint16_t magic = pe[24] | pe[25] << 8;
    size_t entry = 24 + (magic == 0x20B ? 144 : 128);
    if (entry + 8 > sizeof pe)
        return 0;
    uint32_t size = pe[entry + 4] | pe[entry + 5] << 8 | pe[entry + 6] << 16 | (uint32_t)pe[entry + 7] << 24;
    return size != 0;
}

uint32_t WinVerifyTrust(void *hwnd, void *actionId, WINTRUST_DATA *data)
{
    (void)hwnd; (void)actionId;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
        return 0;

    char path[4096];
    size_t n = 0;
    for (const uint16_t *p = data->pFile->pcwszFilePath; *p && n < sizeof path - 1; p++)
        path[n++] = *p < 0x80 ? (char)*p : '?';
    path[n] = 0;

    FILE *file = fopen(path, "rb");
    if (!file)
        return TRUST_E_NOSIGNATURE;
    int signedImage = has_certificate_table(file);
    fclose(file);
    return signedImage ? TRUST_E_SUBJECT_NOT_TRUSTED : TRUST_E_NOSIGNATURE;
}
