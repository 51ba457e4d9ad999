/*
 * Stand-in for Netapi32.dll, the Windows domain controller locator: DsGetDcName and
 * NetApiBufferFree as the library declares them. gcc builds it during the build into
 * libNetapi32.dll.so beside the library's assembly.
 *
 * A domain whose DNS name resolves is taken as its own controller; its flat name is the first
 * label of the DNS name, upper-cased, at most 15 characters. A name that does not resolve gives
 * ERROR_NO_SUCH_DOMAIN. Strings come in as UTF-8; DOMAIN_CONTROLLER_INFO is given back with
 * UTF-16 strings in one buffer that NetApiBufferFree releases.
 */
#include <arpa/inet.h>
#include <ctype.h>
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

typedef struct {
    uint16_t *DomainControllerName;
    uint16_t *DomainControllerAddress;
    uint32_t DomainControllerAddressType;
    unsigned char DomainGuid[16];
    uint16_t *DomainName;
    uint16_t *DnsForestName;
    uint32_t Flags;
    uint16_t *DcSiteName;
    uint16_t *ClientSiteName;
} DOMAIN_CONTROLLER_INFO;

/* Copies an ASCII or UTF-8 string (only ASCII is expected in host names) as UTF-16 to *cursor. */
static uint16_t *put_string(uint16_t **cursor, const char *prefix, const char *text)
{
    uint16_t *start = *cursor;
    for (const char *p = prefix; *p; p++) *(*cursor)++ = (unsigned char)*p;
    for (const char *p = text; *p; p++) *(*cursor)++ = (unsigned char)*p;
    *(*cursor)++ = 0;
    return start;
}

int DsGetDcName(const char *ComputerName, const char *DomainName, int DomainGuid,
                const char *SiteName, unsigned int Flags, void **pDOMAIN_CONTROLLER_INFO)
{
    struct addrinfo hints, *found = NULL;
    char address[INET6_ADDRSTRLEN] = "";
    char flat[MAX_FLAT_NAME + 1];
    size_t length, size;
    DOMAIN_CONTROLLER_INFO *info;
    uint16_t *cursor;

    (void)ComputerName; (void)DomainGuid; (void)SiteName;
    *pDOMAIN_CONTROLLER_INFO = NULL;

    /* This machine is joined to no domain, so a domain must be named and must resolve. */
    if (DomainName == NULL || *DomainName == 0)
        return ERROR_NO_SUCH_DOMAIN;
    memset(&hints, 0, sizeof hints);
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(DomainName, NULL, &hints, &found) != 0 || found == NULL)
        return ERROR_NO_SUCH_DOMAIN;
    if (found->ai_family == AF_INET)
        inet_ntop(AF_INET, &((struct sockaddr_in *)found->ai_addr)->sin_addr, address, sizeof address);
    else
        inet_ntop(AF_INET6, &((struct sockaddr_in6 *)found->ai_addr)->sin6_addr, address, sizeof address);
    freeaddrinfo(found);

    for (length = 0; DomainName[length] && DomainName[length] != '.' && length < MAX_FLAT_NAME; length++)
        flat[length] = (char)toupper((unsigned char)DomainName[length]);
    flat[length] = 0;

    size = sizeof(DOMAIN_CONTROLLER_INFO)
         + sizeof(uint16_t) * (3 * strlen(DomainName) + strlen(address) + length + 16);
    info = calloc(1, size);
    if (info == NULL)
        return ERROR_NOT_ENOUGH_MEMORY;
    cursor = (uint16_t *)(info + 1);
    info->DomainControllerName = put_string(&cursor, "\\\\", DomainName);
    info->DomainControllerAddress = put_string(&cursor, "\\\\", address);
    info->DomainControllerAddressType = DS_INET_ADDRESS;
    info->DomainName = put_string(&cursor, "", (Flags & DS_RETURN_FLAT_NAME) ? flat : DomainName);
    info->DnsForestName = put_string(&cursor, "", DomainName);
    *pDOMAIN_CONTROLLER_INFO = info;
    return ERROR_SUCCESS;
}

int NetApiBufferFree(void *Buffer)
{
    free(Buffer);
    return ERROR_SUCCESS;
}
