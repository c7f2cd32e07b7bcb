/*
 * Stand-in for the Windows smart card stack: Winscard.dll (PC/SC), advapi32.dll (the card's
 * CryptoAPI service provider) and crypt32.dll (CertCreateCertificateContext), built by build.sh as
 * libWinscard.so, libadvapi32.so and libcrypt32.so for Mono's DllImport.
 *
 * Readers and cards are folders under $SMARTCARD_STUB_ROOT, one folder a reader (its name is the
 * reader's name):
 *   card/atr                 the card's ATR in hex; the card is in the reader while this file exists
 *   card/name                the card's name (none: a card that no software knows)
 *   card/csp                 the card's crypto service provider name
 *   card/guid                the card's smart card GUID in hex
 *   card/containers/N.der    one DER certificate a key container N
 *   features                 GET_FEATURE_REQUEST answer in hex (tag, 04, control code): a PIN-pad reader
 *   display_properties       "characters rows" of the reader's display
 *   display                  every WRITE_DISPLAY is appended here as "row column text"
 *   keys                     the keys GET_KEY returns, one byte a call (none left: a time-out)
 *   cursor                   "row column" where the last GET_KEY put the key-entry cursor
 * Strings are UTF-16 and structures have the Windows layouts; errors go through the return code
 * and, for the CryptoAPI calls, through errno (Mono's Marshal.GetLastWin32Error).
 */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef int32_t BOOL;
typedef uint16_t WCHAR;
typedef uintptr_t HANDLE_T;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_UNKNOWN_CARD 0x8010000D
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD 0x80100069
#define ERROR_INVALID_FUNCTION 1
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define NTE_BAD_TYPE 0x8009000A
#define NTE_NO_KEY 0x8009000D
#define NTE_BAD_KEYSET 0x80090016
#define SCARD_AUTOALLOCATE 0xFFFFFFFF
#define SCARD_ATTR_ATR_STRING 0x00090303
#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_UNKNOWN 0x04
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define IOCTL_FEATURE_GET_FEATURE_REQUEST ((0x31u << 16) | (3400u << 2))
#define FEATURE_WRITE_DISPLAY 0x0F
#define FEATURE_GET_KEY 0x10
#define FEATURE_IFD_DISPLAY_PROPERTIES 0x11
#define PP_ENUMCONTAINERS 2
#define PP_SMARTCARD_GUID 45
#define CRYPT_FIRST 1
#define KP_CERTIFICATE 26

typedef struct {
    WCHAR *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEW;

typedef struct {
    DWORD dwCertEncodingType;
    unsigned char *pbCertEncoded;
    DWORD cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
} CERT_CONTEXT;

typedef struct {
    char reader[256];
    char container[256]; /* empty: the card's default context */
    int next_container;
} PROVIDER;

static const char *root(void)
{
    const char *r = getenv("SMARTCARD_STUB_ROOT");
    return r ? r : "";
}

static void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        WCHAR c = *in;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Writes a UTF-8 string as UTF-16 with its NUL; returns the characters written. */
static size_t to_utf16(const char *in, WCHAR *out)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s) {
        WCHAR c;
        if (*s < 0x80) c = *s++;
        else if ((*s & 0xE0) == 0xC0) { c = (WCHAR)((s[0] & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else { c = (WCHAR)((s[0] & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
        if (out) out[n] = c;
        n++;
    }
    if (out) out[n] = 0;
    return n + 1;
}

static int read_file(const char *reader, const char *name, unsigned char *buf, size_t size)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/%s/%s", root(), reader, name);
    FILE *f = fopen(path, "rb");
    if (!f) return -1;
    int n = (int)fread(buf, 1, size, f);
    fclose(f);
    return n;
}

/* A text file without its trailing new line. */
static int read_text(const char *reader, const char *name, char *buf, size_t size)
{
    int n = read_file(reader, name, (unsigned char *)buf, size - 1);
    if (n < 0) return -1;
    while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r')) n--;
    buf[n] = 0;
    return n;
}

static int read_hex(const char *reader, const char *name, unsigned char *out, size_t size)
{
    char text[4096];
    if (read_text(reader, name, text, sizeof text) < 0) return -1;
    int n = 0;
    for (char *p = text; *p && (size_t)n < size;) {
        unsigned int byte;
        while (*p == ' ' || *p == '-' || *p == ':' || *p == '\n') p++;
        if (!*p || sscanf(p, "%2x", &byte) != 1) break;
        out[n++] = (unsigned char)byte;
        p += 2;
    }
    return n;
}

static int reader_exists(const char *reader)
{
    char path[1024];
    struct stat st;
    snprintf(path, sizeof path, "%s/%s", root(), reader);
    return reader[0] && strchr(reader, '/') == NULL && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static int card_present(const char *reader)
{
    unsigned char atr[36];
    return read_hex(reader, "card/atr", atr, sizeof atr) > 0;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The sorted names in a folder, files ending in suffix (without it) or, with no suffix, folders. */
static int list_names(const char *folder, const char *suffix, char names[][256], int max)
{
    DIR *dir = opendir(folder);
    if (!dir) return 0;
    char *found[64];
    int n = 0;
    struct dirent *e;
    while ((e = readdir(dir)) && n < max && n < 64) {
        if (e->d_name[0] == '.') continue;
        char path[1024];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", folder, e->d_name);
        if (stat(path, &st) != 0) continue;
        size_t len = strlen(e->d_name);
        if (suffix) {
            size_t sl = strlen(suffix);
            if (!S_ISREG(st.st_mode) || len <= sl || strcmp(e->d_name + len - sl, suffix) != 0) continue;
            found[n] = strndup(e->d_name, len - sl);
        } else {
            if (!S_ISDIR(st.st_mode)) continue;
            found[n] = strdup(e->d_name);
        }
        n++;
    }
    closedir(dir);
    qsort(found, n, sizeof found[0], compare_names);
    for (int i = 0; i < n; i++) {
        snprintf(names[i], 256, "%s", found[i]);
        free(found[i]);
    }
    return n;
}

static int list_readers(char names[][256], int max)
{
    return list_names(root(), NULL, names, max);
}

/* Copies a multi-string or a string of count UTF-16 characters to the caller's buffer. */
static LONG give_utf16(const WCHAR *value, DWORD count, WCHAR *out, DWORD *len)
{
    if (out == NULL) { *len = count; return SCARD_S_SUCCESS; }
    if (*len < count) { *len = count; return (LONG)SCARD_E_INSUFFICIENT_BUFFER; }
    memcpy(out, value, count * sizeof(WCHAR));
    *len = count;
    return SCARD_S_SUCCESS;
}

/* ---- Winscard.dll ---- */

static HANDLE_T next_context = 0x1000;

LONG SCardEstablishContext(DWORD scope, void *reserved1, void *reserved2, HANDLE_T *context)
{
    *context = __sync_add_and_fetch(&next_context, 1);
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(HANDLE_T context)
{
    return SCARD_S_SUCCESS;
}

LONG SCardListReadersW(HANDLE_T context, const WCHAR *groups, WCHAR *readers, DWORD *len)
{
    static char names[32][256];
    WCHAR list[32 * 257 + 1];
    int count = list_readers(names, 32);
    if (count == 0) return (LONG)SCARD_E_NO_READERS_AVAILABLE;
    DWORD n = 0;
    for (int i = 0; i < count; i++) n += (DWORD)to_utf16(names[i], list + n);
    list[n++] = 0;
    return give_utf16(list, n, readers, len);
}

static DWORD reader_state(const char *reader)
{
    if (!reader_exists(reader)) return SCARD_STATE_UNKNOWN;
    return card_present(reader) ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
}

LONG SCardGetStatusChangeW(HANDLE_T context, DWORD timeout, SCARD_READERSTATEW *states, DWORD count)
{
    const DWORD watched = SCARD_STATE_UNKNOWN | SCARD_STATE_EMPTY | SCARD_STATE_PRESENT;
    struct timespec step = { 0, 50 * 1000 * 1000 };
    for (DWORD waited = 0;; waited += 50) {
        int changed = 0;
        for (DWORD i = 0; i < count; i++) {
            char reader[256];
            to_utf8(states[i].szReader, reader, sizeof reader);
            DWORD state = reader_state(reader);
            int differs = (states[i].dwCurrentState & watched) != state;
            states[i].dwEventState = state | (differs ? SCARD_STATE_CHANGED : 0);
            states[i].cbAtr = 0;
            if (state == SCARD_STATE_PRESENT) {
                int n = read_hex(reader, "card/atr", states[i].rgbAtr, sizeof states[i].rgbAtr);
                states[i].cbAtr = n > 0 ? (DWORD)n : 0;
            }
            changed |= differs;
        }
        if (changed) return SCARD_S_SUCCESS;
        if (timeout != 0xFFFFFFFF && waited >= timeout) return (LONG)SCARD_E_TIMEOUT;
        nanosleep(&step, NULL);
    }
}

typedef struct {
    char reader[256];
} CONNECTION;

LONG SCardConnectW(HANDLE_T context, const WCHAR *readerName, DWORD shareMode, DWORD protocols, HANDLE_T *card, DWORD *activeProtocol)
{
    char reader[256];
    to_utf8(readerName, reader, sizeof reader);
    if (!reader_exists(reader)) return (LONG)SCARD_E_UNKNOWN_READER;
    if (!card_present(reader)) return (LONG)SCARD_E_NO_SMARTCARD;
    CONNECTION *connection = calloc(1, sizeof *connection);
    snprintf(connection->reader, sizeof connection->reader, "%s", reader);
    *card = (HANDLE_T)connection;
    *activeProtocol = 2; /* T=1 */
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(HANDLE_T card, DWORD disposition)
{
    free((CONNECTION *)card);
    return SCARD_S_SUCCESS;
}

LONG SCardGetAttrib(HANDLE_T card, DWORD attribute, unsigned char *buffer, DWORD *len)
{
    CONNECTION *connection = (CONNECTION *)card;
    unsigned char atr[36];
    if (attribute != SCARD_ATTR_ATR_STRING) return (LONG)SCARD_E_UNSUPPORTED_FEATURE;
    int n = read_hex(connection->reader, "card/atr", atr, sizeof atr);
    if (n <= 0) return (LONG)SCARD_W_REMOVED_CARD;
    if (*len == SCARD_AUTOALLOCATE) {
        unsigned char *copy = malloc((size_t)n);
        memcpy(copy, atr, (size_t)n);
        *(unsigned char **)buffer = copy;
    } else if (buffer == NULL || *len < (DWORD)n) {
        *len = (DWORD)n;
        return buffer == NULL ? SCARD_S_SUCCESS : (LONG)SCARD_E_INSUFFICIENT_BUFFER;
    } else {
        memcpy(buffer, atr, (size_t)n);
    }
    *len = (DWORD)n;
    return SCARD_S_SUCCESS;
}

LONG SCardFreeMemory(HANDLE_T context, void *memory)
{
    free(memory);
    return SCARD_S_SUCCESS;
}

/* The names of the known cards whose ATR the given one starts with. */
LONG SCardListCardsW(HANDLE_T context, const unsigned char *atr, const void *interfaces, DWORD interfaceCount, WCHAR *cards, DWORD *len)
{
    static char readers[32][256];
    WCHAR list[32 * 257 + 1];
    DWORD n = 0;
    int count = list_readers(readers, 32);
    for (int i = 0; i < count; i++) {
        unsigned char cardAtr[36];
        char name[256];
        int atrLength = read_hex(readers[i], "card/atr", cardAtr, sizeof cardAtr);
        if (atrLength <= 0 || read_text(readers[i], "card/name", name, sizeof name) <= 0) continue;
        if (atr != NULL && memcmp(atr, cardAtr, (size_t)atrLength) != 0) continue;
        n += (DWORD)to_utf16(name, list + n);
    }
    list[n++] = 0;
    return give_utf16(list, n, cards, len);
}

LONG SCardGetCardTypeProviderNameW(HANDLE_T context, const WCHAR *cardName, DWORD providerId, WCHAR *provider, DWORD *len)
{
    static char readers[32][256];
    char wanted[256];
    to_utf8(cardName, wanted, sizeof wanted);
    int count = list_readers(readers, 32);
    for (int i = 0; i < count; i++) {
        char name[256], csp[256];
        WCHAR value[257];
        if (read_text(readers[i], "card/name", name, sizeof name) <= 0 || strcmp(name, wanted) != 0) continue;
        if (read_text(readers[i], "card/csp", csp, sizeof csp) < 0) continue;
        return give_utf16(value, (DWORD)to_utf16(csp, value), provider, len);
    }
    return (LONG)SCARD_E_UNKNOWN_CARD;
}

/* The feature tag that a control code stands for in the reader's features file, or -1. */
static int feature_of(const char *reader, DWORD controlCode)
{
    unsigned char tlv[256];
    int n = read_hex(reader, "features", tlv, sizeof tlv);
    for (int i = 0; i + 6 <= n; i += 2 + tlv[i + 1]) {
        DWORD code = (DWORD)tlv[i + 2] << 24 | (DWORD)tlv[i + 3] << 16 | (DWORD)tlv[i + 4] << 8 | tlv[i + 5];
        if (code == controlCode) return tlv[i];
    }
    return -1;
}

LONG SCardControl(HANDLE_T card, DWORD controlCode, const unsigned char *in, DWORD inLength, unsigned char *out, DWORD outLength, DWORD *returned)
{
    const char *reader = ((CONNECTION *)card)->reader;
    *returned = 0;
    if (controlCode == IOCTL_FEATURE_GET_FEATURE_REQUEST) {
        int n = read_hex(reader, "features", out, outLength);
        *returned = n > 0 ? (DWORD)n : 0;
        return SCARD_S_SUCCESS;
    }
    switch (feature_of(reader, controlCode)) {
    case FEATURE_IFD_DISPLAY_PROPERTIES: {
        unsigned int characters, rows;
        char text[64];
        if (outLength < 4 || read_text(reader, "display_properties", text, sizeof text) < 0 || sscanf(text, "%u %u", &characters, &rows) != 2)
            return ERROR_INVALID_FUNCTION;
        out[0] = (unsigned char)characters; out[1] = (unsigned char)(characters >> 8);
        out[2] = (unsigned char)rows; out[3] = (unsigned char)(rows >> 8);
        *returned = 4;
        return SCARD_S_SUCCESS;
    }
    case FEATURE_WRITE_DISPLAY: {
        /* wDisplayTime, bPosX, bPosY, wLangId, bStringLength, bString */
        if (inLength < 7 || inLength < 7u + in[6]) return ERROR_INVALID_FUNCTION;
        char path[1024];
        snprintf(path, sizeof path, "%s/%s/display", root(), reader);
        FILE *f = fopen(path, "ab");
        if (!f) return ERROR_INVALID_FUNCTION;
        fprintf(f, "%u %u %.*s\n", in[3], in[2], in[6], (const char *)in + 7);
        fclose(f);
        return SCARD_S_SUCCESS;
    }
    case FEATURE_GET_KEY: {
        /* wWaitTime, bMode, bPosX, bPosY */
        unsigned char keys[256];
        char path[1024];
        snprintf(path, sizeof path, "%s/%s/cursor", root(), reader);
        FILE *cursor = inLength >= 5 ? fopen(path, "wb") : NULL;
        if (cursor) { fprintf(cursor, "%u %u", in[4], in[3]); fclose(cursor); }
        int n = read_file(reader, "keys", keys, sizeof keys);
        if (n <= 0 || outLength < 1) return SCARD_S_SUCCESS; /* no key pressed in time */
        out[0] = keys[0];
        *returned = 1;
        snprintf(path, sizeof path, "%s/%s/keys", root(), reader);
        FILE *f = fopen(path, "wb");
        if (f) { fwrite(keys + 1, 1, (size_t)n - 1, f); fclose(f); }
        return SCARD_S_SUCCESS;
    }
    default:
        return ERROR_INVALID_FUNCTION;
    }
}

/* ---- advapi32.dll ---- */

static BOOL fail(DWORD error)
{
    errno = (int)error;
    return 0;
}

/* Container names are \\.\<reader>\<container>; an empty container opens the card itself. */
BOOL CryptAcquireContextW(HANDLE_T *provider, const WCHAR *containerName, const WCHAR *providerName, DWORD type, DWORD flags)
{
    char name[600], csp[256], wantedCsp[256], path[1024];
    struct stat st;
    to_utf8(containerName, name, sizeof name);
    if (strncmp(name, "\\\\.\\", 4) != 0) return fail(NTE_BAD_KEYSET);
    char *reader = name + 4, *separator = strchr(reader, '\\');
    if (!separator) return fail(NTE_BAD_KEYSET);
    *separator = 0;
    if (!reader_exists(reader) || !card_present(reader)) return fail(SCARD_E_NO_SMARTCARD);
    if (providerName) {
        to_utf8(providerName, wantedCsp, sizeof wantedCsp);
        if (read_text(reader, "card/csp", csp, sizeof csp) < 0 || strcmp(csp, wantedCsp) != 0) return fail(NTE_BAD_KEYSET);
    }
    const char *container = separator + 1;
    snprintf(path, sizeof path, "%s/%s/card/containers/%s.der", root(), reader, container);
    if (*container && stat(path, &st) != 0) return fail(NTE_BAD_KEYSET);
    PROVIDER *p = calloc(1, sizeof *p);
    snprintf(p->reader, sizeof p->reader, "%.255s", reader);
    snprintf(p->container, sizeof p->container, "%.255s", container);
    *provider = (HANDLE_T)p;
    return 1;
}

BOOL CryptReleaseContext(HANDLE_T provider, DWORD flags)
{
    free((PROVIDER *)provider);
    return 1;
}

static BOOL give_bytes(const void *value, DWORD size, unsigned char *data, DWORD *len)
{
    if (data == NULL) { *len = size; return 1; }
    if (*len < size) { *len = size; return fail(ERROR_MORE_DATA); }
    memcpy(data, value, size);
    *len = size;
    return 1;
}

BOOL CryptGetProvParam(HANDLE_T provider, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    PROVIDER *p = (PROVIDER *)provider;
    if (param == PP_ENUMCONTAINERS) {
        char folder[1024], names[64][256];
        snprintf(folder, sizeof folder, "%s/%s/card/containers", root(), p->reader);
        int count = list_names(folder, ".der", names, 64);
        if (flags & CRYPT_FIRST) p->next_container = 0;
        if (p->next_container >= count) return fail(ERROR_NO_MORE_ITEMS);
        const char *name = names[p->next_container];
        if (!give_bytes(name, (DWORD)strlen(name) + 1, data, len)) return 0;
        if (data) p->next_container++;
        return 1;
    }
    if (param == PP_SMARTCARD_GUID) {
        unsigned char guid[16];
        if (read_hex(p->reader, "card/guid", guid, sizeof guid) != 16) return fail(NTE_BAD_TYPE);
        return give_bytes(guid, 16, data, len);
    }
    return fail(NTE_BAD_TYPE);
}

/* The key of a container is its context: its certificate is the container's file. */
BOOL CryptGetUserKey(HANDLE_T provider, DWORD keySpec, HANDLE_T *key)
{
    if (((PROVIDER *)provider)->container[0] == 0) return fail(NTE_NO_KEY);
    *key = provider;
    return 1;
}

BOOL CryptGetKeyParam(HANDLE_T key, DWORD param, unsigned char *data, DWORD *len, DWORD flags)
{
    PROVIDER *p = (PROVIDER *)key;
    char name[512];
    unsigned char certificate[16384];
    if (param != KP_CERTIFICATE) return fail(NTE_BAD_TYPE);
    snprintf(name, sizeof name, "card/containers/%s.der", p->container);
    int n = read_file(p->reader, name, certificate, sizeof certificate);
    if (n <= 0) return fail(NTE_NO_KEY);
    return give_bytes(certificate, (DWORD)n, data, len);
}

/* ---- crypt32.dll ---- */

const CERT_CONTEXT *CertCreateCertificateContext(DWORD encodingType, const unsigned char *encoded, DWORD length)
{
    CERT_CONTEXT *context = calloc(1, sizeof *context);
    context->dwCertEncodingType = encodingType;
    context->pbCertEncoded = malloc(length);
    memcpy(context->pbCertEncoded, encoded, length);
    context->cbCertEncoded = length;
    return context;
}
