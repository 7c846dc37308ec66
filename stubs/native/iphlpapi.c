/*
 * Stand-in for iphlpapi.dll, for running the program under Mono on Linux (mapped by
 * MiveNix.Core.dll.config). Only the functions the core declares:
 *
 *   IcmpCreateFile, IcmpSendEcho2Ex, IcmpCloseHandle (Recon/Icmp.cs): a real ICMP echo with the
 *   caller's TTL, TOS and don't-fragment flag. It uses a raw socket where the process may open one
 *   (root or CAP_NET_RAW), else an unprivileged "ping socket" (SOCK_DGRAM, allowed by
 *   net.ipv4.ping_group_range). The reply buffer is filled in the ICMP_ECHO_REPLY layout: status
 *   0 (IP_SUCCESS) with the replying address, IP_TTL_EXPIRED_TRANSIT with the address of the hop
 *   that dropped it, the IP_DEST_*_UNREACHABLE codes and IP_PACKET_TOO_BIG. A timeout returns 0
 *   with IP_REQ_TIMED_OUT as the last error (errno, which Mono hands to GetLastWin32Error).
 *   It cannot: answer asynchronously (the event and APC arguments are ignored; the call always
 *   waits), send IP options, or work where neither socket may be opened (IcmpCreateFile then
 *   fails with errno as the last error). IPv4 only, as Icmp.cs.
 *
 *   ConvertInterfaceAliasToLuid (Driver/Fwp.cs): the alias is the Linux interface name. The LUID
 *   is built as Windows lays it out: the interface index in bits 24..47, the interface type in bits
 *   48..63 (24 loopback, 53 virtual/tun, 6 ethernet, 1 other, from /sys/class/net/NAME/type).
 *   An unknown name fails with ERROR_INVALID_PARAMETER.
 */
#include <errno.h>
#include <net/if.h>
#include <netinet/in.h>
#include <netinet/ip.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include <linux/errqueue.h>

#define IP_SUCCESS 0
#define IP_DEST_NET_UNREACHABLE 11002
#define IP_DEST_HOST_UNREACHABLE 11003
#define IP_DEST_PROT_UNREACHABLE 11004
#define IP_DEST_PORT_UNREACHABLE 11005
#define IP_PACKET_TOO_BIG 11009
#define IP_REQ_TIMED_OUT 11010
#define IP_TTL_EXPIRED_TRANSIT 11013
#define IP_TTL_EXPIRED_REASSEM 11014
#define IP_FLAG_DF 0x2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PARAMETER 87

typedef struct {
    uint8_t Ttl, Tos, Flags, OptionsSize;
    void *OptionsData;
} IP_OPTION_INFORMATION;

typedef struct {
    uint32_t Address;       /* network byte order, as in_addr */
    uint32_t Status;
    uint32_t RoundTripTime; /* milliseconds */
    uint16_t DataSize;
    uint16_t Reserved;
    void *Data;
    IP_OPTION_INFORMATION Options;
} ICMP_ECHO_REPLY;

struct icmp_handle {
    int fd;
    int raw;          /* 1: raw socket, replies carry the IP header; 0: ping socket */
    uint16_t id, seq;
};

static uint16_t next_id;

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000;
}

static uint16_t checksum(const uint8_t *p, size_t n)
{
    uint32_t sum = 0;
    for (; n > 1; p += 2, n -= 2) sum += (uint32_t)p[0] << 8 | p[1];
    if (n) sum += (uint32_t)p[0] << 8;
    while (sum >> 16) sum = (sum & 0xffff) + (sum >> 16);
    return htons((uint16_t)~sum);
}

/* The status Windows reports for an ICMP error of this type and code. */
static uint32_t status_of(int type, int code)
{
    if (type == 11) return code == 1 ? IP_TTL_EXPIRED_REASSEM : IP_TTL_EXPIRED_TRANSIT;
    switch (code) {
    case 0: case 6: case 11: return IP_DEST_NET_UNREACHABLE;
    case 2: return IP_DEST_PROT_UNREACHABLE;
    case 3: return IP_DEST_PORT_UNREACHABLE;
    case 4: return IP_PACKET_TOO_BIG;
    default: return IP_DEST_HOST_UNREACHABLE;
    }
}

/* A send that fails locally gets the status Windows would give it. */
static int send_error(int e)
{
    switch (e) {
    case EMSGSIZE: return IP_PACKET_TOO_BIG;
    case ENETUNREACH: return IP_DEST_NET_UNREACHABLE;
    case EHOSTUNREACH: return IP_DEST_HOST_UNREACHABLE;
    default: return e;
    }
}

void *IcmpCreateFile(void)
{
    struct icmp_handle *h = calloc(1, sizeof *h);
    if (!h) return (void *)-1;
    h->raw = 1;
    h->fd = socket(AF_INET, SOCK_RAW, IPPROTO_ICMP);
    if (h->fd < 0) {
        h->raw = 0;
        h->fd = socket(AF_INET, SOCK_DGRAM, IPPROTO_ICMP);
    }
    if (h->fd < 0) {
        int e = errno;
        free(h);
        errno = e;
        return (void *)-1;
    }
    int on = 1;
    if (!h->raw) setsockopt(h->fd, IPPROTO_IP, IP_RECVERR, &on, sizeof on);
    setsockopt(h->fd, IPPROTO_IP, IP_RECVTTL, &on, sizeof on);
    h->id = (uint16_t)(getpid() * 31 + __atomic_add_fetch(&next_id, 1, __ATOMIC_RELAXED));
    return h;
}

int IcmpCloseHandle(void *handle)
{
    struct icmp_handle *h = handle;
    if (!h || h == (void *)-1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    close(h->fd);
    free(h);
    return 1;
}

/* Fills the one reply Icmp.cs reads: address, status, time, and the echoed data on success. */
static uint32_t answer(void *buf, uint32_t from, uint32_t status, long millis, int ttl,
                       const uint8_t *data, size_t len, size_t room)
{
    ICMP_ECHO_REPLY *r = buf;
    memset(r, 0, sizeof *r);
    if (len > room) len = room;
    r->Address = from;
    r->Status = status;
    r->RoundTripTime = (uint32_t)millis;
    r->DataSize = (uint16_t)len;
    r->Data = (uint8_t *)buf + sizeof *r;
    r->Options.Ttl = (uint8_t)ttl;
    if (len) memcpy(r->Data, data, len);
    return 1;
}

uint32_t IcmpSendEcho2Ex(void *handle, void *event, void *apc, void *apcContext,
                         uint32_t source, uint32_t destination, const void *data, uint16_t size,
                         const IP_OPTION_INFORMATION *options, void *reply, uint32_t replySize,
                         uint32_t timeout)
{
    struct icmp_handle *h = handle;
    (void)event; (void)apc; (void)apcContext;
    if (!h || h == (void *)-1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (replySize < sizeof(ICMP_ECHO_REPLY) + size + 8) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    size_t room = replySize - sizeof(ICMP_ECHO_REPLY);

    if (source) {
        struct sockaddr_in src = { .sin_family = AF_INET, .sin_addr.s_addr = source };
        if (bind(h->fd, (struct sockaddr *)&src, sizeof src) < 0) return 0;
    }
    if (options) {
        int ttl = options->Ttl, tos = options->Tos;
        int pmtu = options->Flags & IP_FLAG_DF ? IP_PMTUDISC_DO : IP_PMTUDISC_DONT;
        setsockopt(h->fd, IPPROTO_IP, IP_TTL, &ttl, sizeof ttl);
        setsockopt(h->fd, IPPROTO_IP, IP_TOS, &tos, sizeof tos);
        setsockopt(h->fd, IPPROTO_IP, IP_MTU_DISCOVER, &pmtu, sizeof pmtu);
    }

    /* The echo request: type 8, code 0, checksum, identifier, sequence number, data. */
    uint8_t *packet = malloc(8 + size), *in = malloc(65536);
    if (!packet || !in) { free(packet); free(in); errno = ENOMEM; return 0; }
    uint16_t seq = ++h->seq;
    packet[0] = 8; packet[1] = 0; packet[2] = packet[3] = 0;
    packet[4] = h->id >> 8; packet[5] = h->id & 0xff;
    packet[6] = seq >> 8; packet[7] = seq & 0xff;
    if (size) memcpy(packet + 8, data, size);
    uint16_t sum = checksum(packet, 8 + size);
    memcpy(packet + 2, &sum, 2);

    struct sockaddr_in dst = { .sin_family = AF_INET, .sin_addr.s_addr = destination };
    long start = now_ms(), deadline = start + timeout;
    uint32_t result = 0;
    int err = IP_REQ_TIMED_OUT;
    if (sendto(h->fd, packet, 8 + size, 0, (struct sockaddr *)&dst, sizeof dst) < 0) {
        err = send_error(errno);
        goto done;
    }

    for (long left; (left = deadline - now_ms()) > 0;) {
        struct pollfd p = { .fd = h->fd, .events = POLLIN };
        if (poll(&p, 1, (int)left) <= 0) continue;

        struct sockaddr_in from;
        char control[512];
        struct iovec iov = { in, 65536 };
        struct msghdr msg = { .msg_name = &from, .msg_namelen = sizeof from, .msg_iov = &iov,
                              .msg_iovlen = 1, .msg_control = control, .msg_controllen = sizeof control };
        int errqueue = (p.revents & POLLERR) && !h->raw;
        ssize_t n = recvmsg(h->fd, &msg, errqueue ? MSG_ERRQUEUE : 0);
        if (n < 0) continue;
        long millis = now_ms() - start;

        int ttl = 0;
        struct sock_extended_err *ee = NULL;
        for (struct cmsghdr *c = CMSG_FIRSTHDR(&msg); c; c = CMSG_NXTHDR(&msg, c)) {
            if (c->cmsg_level == IPPROTO_IP && c->cmsg_type == IP_TTL) memcpy(&ttl, CMSG_DATA(c), sizeof ttl);
            if (c->cmsg_level == IPPROTO_IP && c->cmsg_type == IP_RECVERR) ee = (struct sock_extended_err *)CMSG_DATA(c);
        }

        if (errqueue) {
            /* A ping socket's ICMP error: the queue hands back our own request and who sent the error. */
            if (!ee || ee->ee_origin != SO_EE_ORIGIN_ICMP || n < 8 || (in[6] << 8 | in[7]) != seq) continue;
            struct sockaddr_in *offender = (struct sockaddr_in *)SO_EE_OFFENDER(ee);
            result = answer(reply, offender->sin_addr.s_addr, status_of(ee->ee_type, ee->ee_code),
                            millis, 0, NULL, 0, room);
            break;
        }

        uint8_t *icmp = in;
        if (h->raw) {
            /* A raw socket sees every ICMP packet of the host, each with its IP header. */
            struct iphdr *ip = (struct iphdr *)in;
            if (n < 20 || n < ip->ihl * 4 + 8) continue;
            ttl = ip->ttl;
            icmp = in + ip->ihl * 4;
            n -= ip->ihl * 4;
        }
        if (n < 8) continue;
        if (icmp[0] == 0) {
            /* A ping socket only gets replies to its own identifier (the kernel sets it). */
            if ((icmp[6] << 8 | icmp[7]) != seq) continue;
            if (h->raw && ((icmp[4] << 8 | icmp[5]) != h->id || from.sin_addr.s_addr != destination)) continue;
            result = answer(reply, from.sin_addr.s_addr, IP_SUCCESS, millis, ttl, icmp + 8, n - 8, room);
            break;
        }
        if (h->raw && (icmp[0] == 3 || icmp[0] == 11) && n >= 8 + 20 + 8) {
            /* An error quotes the IP header and first 8 bytes of the request it is about. */
            struct iphdr *orig = (struct iphdr *)(icmp + 8);
            uint8_t *quoted = icmp + 8 + orig->ihl * 4;
            if (n < 8 + orig->ihl * 4 + 8 || orig->protocol != IPPROTO_ICMP || orig->daddr != destination
                || quoted[0] != 8 || (quoted[4] << 8 | quoted[5]) != h->id || (quoted[6] << 8 | quoted[7]) != seq)
                continue;
            result = answer(reply, from.sin_addr.s_addr, status_of(icmp[0], icmp[1]), millis, ttl, NULL, 0, room);
            break;
        }
    }
    if (!result) answer(reply, destination, err, 0, 0, NULL, 0, room);

done:
    free(packet);
    free(in);
    if (!result) errno = err;
    return result;
}

uint32_t ConvertInterfaceAliasToLuid(const uint16_t *alias, uint64_t *luid)
{
    char name[IF_NAMESIZE + 1];
    size_t i = 0;
    if (!alias || !luid) return ERROR_INVALID_PARAMETER;
    *luid = 0;
    /* Linux interface names are short and plain ASCII; anything else is no interface here. */
    for (; alias[i]; i++) {
        if (i >= IF_NAMESIZE || alias[i] > 0x7e) return ERROR_INVALID_PARAMETER;
        name[i] = (char)alias[i];
    }
    name[i] = 0;
    unsigned index = if_nametoindex(name);
    if (!index) return ERROR_INVALID_PARAMETER;

    char path[64];
    int arphrd = 0;
    snprintf(path, sizeof path, "/sys/class/net/%s/type", name);
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%d", &arphrd) != 1) arphrd = 0; fclose(f); }
    uint64_t type = arphrd == 772 ? 24 : arphrd == 65534 ? 53 : arphrd == 1 ? 6 : 1;
    *luid = type << 48 | (uint64_t)(index & 0xffffff) << 24;
    return 0;
}
