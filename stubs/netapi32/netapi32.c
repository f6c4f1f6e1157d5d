/* Stands in for: Windows' Netapi32.dll (NetGetJoinInformation, NetApiBufferFree, DsGetDcNameW),
 * answering for the stand-in domain named by the environment (stubs/standin.env):
 *   MITETIA_DOMAIN      NetBIOS domain name; unset or empty => machine not joined (workgroup)
 *   MITETIA_DNS_DOMAIN  DNS domain name (also the forest name)
 *   MITETIA_DC_HOST     host name of the domain controller; MITETIA_DC_PORT its LDAP port (389)
 * Strings are UTF-16 (LPWSTR), as Mono marshals CharSet.Unicode. Buffers handed out are one
 * malloc block each, freed with NetApiBufferFree. Mapped for Mono with
 *   <dllmap dll="Netapi32.dll" target="libnetapi32.so" os="linux"/>  */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdio.h>
#include <unistd.h>
#include <fcntl.h>
#include <poll.h>
#include <netdb.h>
#include <arpa/inet.h>
#include <sys/socket.h>

#define EXPORT __attribute__((visibility("default")))
typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct {                       /* DOMAIN_CONTROLLER_INFOW (dsgetdc.h) */
    WCHAR *DomainControllerName;
    WCHAR *DomainControllerAddress;
    uint32_t DomainControllerAddressType;
    GUID DomainGuid;
    WCHAR *DomainName;
    WCHAR *DnsForestName;
    uint32_t Flags;
    WCHAR *DcSiteName;
    WCHAR *ClientSiteName;
} DOMAIN_CONTROLLER_INFOW;

enum { NERR_Success = 0, ERROR_INVALID_PARAMETER = 87, ERROR_NOT_ENOUGH_MEMORY = 8,
       ERROR_NO_SUCH_DOMAIN = 1355 };
enum { NetSetupWorkgroupName = 2, NetSetupDomainName = 3 };        /* NETSETUP_JOIN_STATUS */
enum { DS_INET_ADDRESS = 1 };
#define DS_RETURN_FLAT_NAME 0x80000000u
#define DS_RETURN_DNS_NAME  0x40000000u
/* DC flags: directory service, LDAP, KDC, writable; DC and forest named by DNS; domain by DNS */
#define DC_FLAGS (0x10u | 0x8u | 0x20u | 0x100u | 0x20000000u | 0x80000000u)
#define DS_DNS_DOMAIN_FLAG 0x40000000u

static const char *env(const char *name)
{
    const char *v = getenv(name);
    return (v && *v) ? v : NULL;
}

/* UTF-8 -> UTF-16 into dst (NULL: only count); returns units written incl. the terminator */
static size_t utf16(const char *s, WCHAR *dst)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (dst) { dst[n] = 0xD800 | ((c - 0x10000) >> 10); dst[n + 1] = 0xDC00 | (c & 0x3FF); }
            n += 2;
        } else {
            if (dst) dst[n] = (WCHAR)c;
            n++;
        }
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

/* UTF-16 -> ASCII-folded char string for comparing names (non-ASCII becomes '?') */
static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t i = 0;
    for (; w[i] && i + 1 < size; i++) out[i] = w[i] < 128 ? (char)w[i] : '?';
    out[i] = 0;
}

/* Copies s into the block at *pos as UTF-16 and returns where it went */
static WCHAR *put(char **pos, const char *s)
{
    WCHAR *w = (WCHAR *)*pos;
    *pos += utf16(s, w) * sizeof(WCHAR);
    return w;
}

EXPORT uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}

EXPORT uint32_t NetGetJoinInformation(const WCHAR *server, WCHAR **nameBuffer, uint32_t *bufferType)
{
    (void)server;                      /* a remote server is answered as this machine */
    if (!nameBuffer || !bufferType) return ERROR_INVALID_PARAMETER;
    const char *domain = env("MITETIA_DOMAIN");
    const char *name = domain ? domain : "WORKGROUP";
    *nameBuffer = malloc(utf16(name, NULL) * sizeof(WCHAR));
    if (!*nameBuffer) return ERROR_NOT_ENOUGH_MEMORY;
    utf16(name, *nameBuffer);
    *bufferType = domain ? NetSetupDomainName : NetSetupWorkgroupName;
    return NERR_Success;
}

/* The DC locator's "ping": does the controller accept a connection on its LDAP port? */
static int dc_answers(const char *host, const char *port, char *addr, size_t addrSize)
{
    struct addrinfo hints = {0}, *res, *ai;
    hints.ai_family = AF_INET;         /* DS_INET_ADDRESS: an IPv4 address */
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &res) != 0) return 0;
    int ok = 0;
    for (ai = res; ai && !ok; ai = ai->ai_next) {
        int fd = socket(ai->ai_family, SOCK_STREAM, 0);
        if (fd < 0) continue;
        fcntl(fd, F_SETFL, O_NONBLOCK);
        if (connect(fd, ai->ai_addr, ai->ai_addrlen) == 0) ok = 1;
        else {
            struct pollfd pfd = { fd, POLLOUT, 0 };
            int err = 0; socklen_t len = sizeof err;
            if (poll(&pfd, 1, 1500) == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &err, &len) == 0 && !err)
                ok = 1;
        }
        if (ok) inet_ntop(AF_INET, &((struct sockaddr_in *)ai->ai_addr)->sin_addr, addr, addrSize);
        close(fd);
    }
    freeaddrinfo(res);
    return ok;
}

EXPORT uint32_t DsGetDcNameW(const WCHAR *computerName, const WCHAR *domainName, const GUID *domainGuid,
                             const WCHAR *siteName, uint32_t flags, DOMAIN_CONTROLLER_INFOW **info)
{
    (void)computerName; (void)domainGuid; (void)siteName;
    if (!info) return ERROR_INVALID_PARAMETER;
    *info = NULL;
    const char *netbios = env("MITETIA_DOMAIN"), *dns = env("MITETIA_DNS_DOMAIN");
    const char *host = env("MITETIA_DC_HOST"), *port = env("MITETIA_DC_PORT");
    if (!netbios || !dns || !host) return ERROR_NO_SUCH_DOMAIN;
    if (domainName && *domainName) {   /* only the domain this machine is joined to is known */
        char asked[256];
        narrow(domainName, asked, sizeof asked);
        if (strcasecmp(asked, netbios) != 0 && strcasecmp(asked, dns) != 0) return ERROR_NO_SUCH_DOMAIN;
    }
    char addr[64];
    if (!dc_answers(host, port ? port : "389", addr, sizeof addr)) return ERROR_NO_SUCH_DOMAIN;

    int flat = (flags & DS_RETURN_FLAT_NAME) != 0;
    char dcName[300], dcAddr[80];
    snprintf(dcName, sizeof dcName, "\\\\%s", host);
    snprintf(dcAddr, sizeof dcAddr, "\\\\%s", addr);
    const char *domainOut = flat ? netbios : dns, *site = "Default-First-Site-Name";
    size_t size = sizeof(DOMAIN_CONTROLLER_INFOW) + sizeof(WCHAR) *
        (utf16(dcName, NULL) + utf16(dcAddr, NULL) + utf16(domainOut, NULL) + utf16(dns, NULL) + 2 * utf16(site, NULL));
    DOMAIN_CONTROLLER_INFOW *dc = calloc(1, size);
    if (!dc) return ERROR_NOT_ENOUGH_MEMORY;
    char *pos = (char *)(dc + 1);
    dc->DomainControllerName = put(&pos, dcName);
    dc->DomainControllerAddress = put(&pos, dcAddr);
    dc->DomainControllerAddressType = DS_INET_ADDRESS;
    /* DomainGuid stays zero: the stand-in domain publishes none here */
    dc->DomainName = put(&pos, domainOut);
    dc->DnsForestName = put(&pos, dns);
    dc->Flags = DC_FLAGS | (flat ? 0 : DS_DNS_DOMAIN_FLAG);
    dc->DcSiteName = put(&pos, site);
    dc->ClientSiteName = put(&pos, site);
    *info = dc;
    return NERR_Success;
}
