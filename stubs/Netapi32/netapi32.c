/*
 * Stand-in for Netapi32.dll, the Windows domain controller locator: DsGetDcName and
 * NetApiBufferFree as the library declares them. gcc builds it during the build into
 * libNetapi32.dll.so beside the library's assembly.
 *
 * A domain whose DNS name resolves is taken as its own controller; its flat name is the first
 * label of the DNS name, upper-cased, at most 15 characters. A name that does not resolve gives
 * ERROR_NO_SUCH_DOMAIN. The declaration's LPTStr strings come in as UTF-16, as .NET marshals
 * them, and DOMAIN_CONTROLLER_INFO is given back with UTF-16 strings in one buffer that
 * NetApiBufferFree releases.
 */
#include <arpa/inet.h>
#include <netdb.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>

#define ERROR_SUCCESS 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_SUCH_DOMAIN 1355
#define DS_INET_ADDRESS 1
#define DS_RETURN_FLAT_NAME 0x80000000u
#define MAX_FLAT_NAME 15
#define MAX_NAME 256

typedef uint16_t wchar16;

typedef struct {
    wchar16 *DomainControllerName;
    wchar16 *DomainControllerAddress;
    uint32_t DomainControllerAddressType;
    unsigned char DomainGuid[16];
    wchar16 *DomainName;
    wchar16 *DnsForestName;
    uint32_t Flags;
    wchar16 *DcSiteName;
    wchar16 *ClientSiteName;
} DOMAIN_CONTROLLER_INFO;

static size_t length16(const wchar16 *text)
{
    size_t length = 0;
    while (text[length]) length++;
    return length;
}

/* UTF-16 to UTF-8, for the resolver; gives 0 when the name does not fit. */
static int to_utf8(const wchar16 *text, char *out, size_t size)
{
    size_t used = 0;
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (used + 5 > size) return 0;
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | c >> 6); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[used++] = (char)(0xE0 | c >> 12); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xF0 | c >> 18); out[used++] = (char)(0x80 | (c >> 12 & 0x3F)); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
    return 1;
}

/* Copies prefix (ASCII) and text (UTF-16, at most count units) to *cursor as one string. */
static wchar16 *put_string(wchar16 **cursor, const char *prefix, const wchar16 *text, size_t count)
{
    wchar16 *start = *cursor;
    for (const char *p = prefix; *p; p++) *(*cursor)++ = (unsigned char)*p;
    for (size_t i = 0; i < count && text[i]; i++) *(*cursor)++ = text[i];
    *(*cursor)++ = 0;
    return start;
}

int DsGetDcName(const wchar16 *ComputerName, const wchar16 *DomainName, int DomainGuid,
                const wchar16 *SiteName, unsigned int Flags, void **pDOMAIN_CONTROLLER_INFO)
{
    struct addrinfo hints, *found = NULL;
    char name[MAX_NAME], address[INET6_ADDRSTRLEN] = "";
    wchar16 address16[INET6_ADDRSTRLEN], flat[MAX_FLAT_NAME + 1];
    size_t length, flat_length, size;
    DOMAIN_CONTROLLER_INFO *info;
    wchar16 *cursor;

    (void)ComputerName; (void)DomainGuid; (void)SiteName;
    *pDOMAIN_CONTROLLER_INFO = NULL;

    /* This machine is joined to no domain, so a domain must be named and must resolve. */
    if (DomainName == NULL || *DomainName == 0 || !to_utf8(DomainName, name, sizeof name))
        return ERROR_NO_SUCH_DOMAIN;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(name, NULL, &hints, &found) != 0 || found == NULL)
        return ERROR_NO_SUCH_DOMAIN;
    if (found->ai_family == AF_INET)
        inet_ntop(AF_INET, &((struct sockaddr_in *)found->ai_addr)->sin_addr, address, sizeof address);
    else
        inet_ntop(AF_INET6, &((struct sockaddr_in6 *)found->ai_addr)->sin6_addr, address, sizeof address);
    freeaddrinfo(found);
    for (size_t i = 0; i <= strlen(address); i++) address16[i] = (unsigned char)address[i];

    for (flat_length = 0; DomainName[flat_length] && DomainName[flat_length] != '.' && flat_length < MAX_FLAT_NAME; flat_length++) {
        wchar16 c = DomainName[flat_length];
        flat[flat_length] = (c >= 'a' && c <= 'z') ? (wchar16)(c - 'a' + 'A') : c;
    }
    flat[flat_length] = 0;

    length = length16(DomainName);
    size = sizeof(DOMAIN_CONTROLLER_INFO) + sizeof(wchar16) * (3 * length + strlen(address) + 16);
    info = calloc(1, size);
    if (info == NULL)
        return ERROR_NOT_ENOUGH_MEMORY;
    cursor = (wchar16 *)(info + 1);
    info->DomainControllerName = put_string(&cursor, "\\\\", DomainName, length);
    info->DomainControllerAddress = put_string(&cursor, "\\\\", address16, sizeof address16);
    info->DomainControllerAddressType = DS_INET_ADDRESS;
    info->DomainName = (Flags & DS_RETURN_FLAT_NAME) ? put_string(&cursor, "", flat, flat_length) : put_string(&cursor, "", DomainName, length);
    info->DnsForestName = put_string(&cursor, "", DomainName, length);
    *pDOMAIN_CONTROLLER_INFO = info;
    return ERROR_SUCCESS;
}

int NetApiBufferFree(void *Buffer)
{
    free(Buffer);
    return ERROR_SUCCESS;
}
