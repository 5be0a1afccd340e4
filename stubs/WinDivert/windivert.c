/*
 * Stand-in for the WinDivert 2.x user-mode library (WinDivert.dll + WinDivert64.sys),
 * which only exists on Windows. It exports the functions that
 * MelroZo.WebFilter.Core.WinDivert.Native declares, with the 2.x C signatures, so that
 * FilterEngine, InternetSpeedTap and PacketForge run on Linux.
 *
 * No packets are diverted from the kernel:
 *  - WinDivertOpen reads the capture file named by WINDIVERT_CAPTURE (if set) into the
 *    handle's queue. One packet per line: "out <hex>" or "in <hex>" (an IPv4/IPv6 packet
 *    as WinDivert delivers it, spaces inside the hex are ignored); empty lines and lines
 *    starting with '#' are skipped. The filter string is accepted but not evaluated:
 *    every packet of the capture counts as matching.
 *  - WinDivertRecv hands the queued packets out in order, with their direction, then
 *    blocks until WinDivertShutdown; after a shutdown of RECV and an empty queue it fails
 *    with ERROR_NO_DATA (232).
 *  - WinDivertSend appends "<CLOCK_MONOTONIC ns> <out|in> <length> <held ns>" to the file
 *    named by WINDIVERT_SENDLOG (if set); "held" is the time since Recv handed the packet
 *    out (from the address's Timestamp, in 100 ns units like QueryPerformanceCounter).
 *  - WinDivertHelperCalcChecksums computes real IPv4 header and TCP/UDP checksums.
 * Errors are reported through errno with the Win32 codes, which .NET's SetLastError=true
 * reads on Linux.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
typedef int BOOL;
typedef void *HANDLE;
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_DATA 232

#define WINDIVERT_LAYER_REFLECT 4
#define WINDIVERT_FLAG_SNIFF 0x1
#define WINDIVERT_FLAG_RECV_ONLY 0x4
#define WINDIVERT_FLAGS_ALL 0x3F
#define WINDIVERT_PRIORITY_MAX 30000
#define WINDIVERT_SHUTDOWN_RECV 1
#define WINDIVERT_SHUTDOWN_SEND 2

typedef struct
{
    int64_t Timestamp;
    uint32_t Layer : 8;
    uint32_t Event : 8;
    uint32_t Sniffed : 1;
    uint32_t Outbound : 1;
    uint32_t Loopback : 1;
    uint32_t Impostor : 1;
    uint32_t IPv6 : 1;
    uint32_t IPChecksum : 1;
    uint32_t TCPChecksum : 1;
    uint32_t UDPChecksum : 1;
    uint32_t Reserved1 : 8;
    uint32_t Reserved2;
    union
    {
        struct { uint32_t IfIdx, SubIfIdx; } Network;
        uint8_t Reserved3[64];
    };
} WINDIVERT_ADDRESS;
_Static_assert(sizeof(WINDIVERT_ADDRESS) == 80, "WINDIVERT_ADDRESS is 80 bytes");

typedef struct packet
{
    struct packet *next;
    int outbound;
    uint32_t len;
    uint8_t data[];
} packet;

typedef struct handle
{
    struct handle *next;
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int layer;
    uint64_t flags;
    packet *head, *tail;
    int shut_recv, shut_send, closing, busy;
    FILE *sendlog;
} handle;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static handle *g_handles;

static BOOL fail(int err)
{
    errno = err;
    return 0;
}

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
}

/* Finds a live handle (locked); unlink=1 also takes it out of the list, for Close. */
static handle *find(HANDLE h, int unlink)
{
    pthread_mutex_lock(&g_lock);
    handle **pp = &g_handles;
    while (*pp && *pp != (handle *)h)
        pp = &(*pp)->next;
    handle *p = *pp;
    if (p)
    {
        pthread_mutex_lock(&p->lock);
        if (unlink)
            *pp = p->next;
    }
    pthread_mutex_unlock(&g_lock);
    return p;
}

/* Marks the handle busy so that Close waits for the call to end. */
static handle *acquire(HANDLE h)
{
    handle *p = find(h, 0);
    if (p)
        p->busy++;
    return p;
}

static void release(handle *p)
{
    p->busy--;
    pthread_cond_broadcast(&p->cond);
    pthread_mutex_unlock(&p->lock);
}

static int hexval(int c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static void free_queue(handle *p)
{
    while (p->head)
    {
        packet *n = p->head->next;
        free(p->head);
        p->head = n;
    }
    p->tail = NULL;
}

/* Reads the capture file into the handle's queue; returns 0 or a Win32 error. */
static int load_capture(handle *p, const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    char *line = NULL;
    size_t cap = 0;
    int err = 0;
    while (!err && getline(&line, &cap, f) >= 0)
    {
        char *s = line;
        while (*s == ' ' || *s == '\t') s++;
        if (*s == '#' || *s == '\n' || *s == '\r' || *s == 0)
            continue;
        int outbound;
        if (strncmp(s, "out ", 4) == 0) outbound = 1, s += 4;
        else if (strncmp(s, "in ", 3) == 0) outbound = 0, s += 3;
        else { err = ERROR_INVALID_DATA; break; }

        packet *pk = malloc(sizeof(packet) + strlen(s) / 2 + 1);
        if (!pk) { err = ERROR_NOT_ENOUGH_MEMORY; break; }
        pk->next = NULL;
        pk->outbound = outbound;
        pk->len = 0;
        int hi = -1;
        for (; *s && *s != '\n' && *s != '\r'; s++)
        {
            if (*s == ' ' || *s == '\t') continue;
            int v = hexval(*s);
            if (v < 0) { err = ERROR_INVALID_DATA; break; }
            if (hi < 0) hi = v;
            else pk->data[pk->len++] = (uint8_t)(hi << 4 | v), hi = -1;
        }
        if (err || hi >= 0 || pk->len == 0 || pk->len > 0xFFFF)
        {
            free(pk);
            err = ERROR_INVALID_DATA;
            break;
        }
        if (p->tail) p->tail->next = pk; else p->head = pk;
        p->tail = pk;
    }
    free(line);
    fclose(f);
    if (err)
        free_queue(p);
    return err;
}

EXPORT HANDLE WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags)
{
    if (!filter || layer < 0 || layer > WINDIVERT_LAYER_REFLECT || (flags & ~(uint64_t)WINDIVERT_FLAGS_ALL) ||
        priority < -WINDIVERT_PRIORITY_MAX || priority > WINDIVERT_PRIORITY_MAX)
    {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    handle *p = calloc(1, sizeof(handle));
    if (!p)
    {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return INVALID_HANDLE_VALUE;
    }
    p->layer = layer;
    p->flags = flags;
    const char *cap = getenv("WINDIVERT_CAPTURE");
    int err = cap && *cap ? load_capture(p, cap) : 0;
    const char *log = getenv("WINDIVERT_SENDLOG");
    if (!err && log && *log && !(p->sendlog = fopen(log, "a")))
        err = ERROR_FILE_NOT_FOUND;
    if (err)
    {
        free(p);
        errno = err;
        return INVALID_HANDLE_VALUE;
    }
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->cond, NULL);
    pthread_mutex_lock(&g_lock);
    p->next = g_handles;
    g_handles = p;
    pthread_mutex_unlock(&g_lock);
    return p;
}

EXPORT BOOL WinDivertRecv(HANDLE h, void *pPacket, uint32_t packetLen, uint32_t *pRecvLen, WINDIVERT_ADDRESS *pAddr)
{
    handle *p = acquire(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    while (!p->head && !p->shut_recv && !p->closing)
        pthread_cond_wait(&p->cond, &p->lock);
    packet *pk = p->head;
    if (!pk)
    {
        release(p);
        return fail(ERROR_NO_DATA);
    }
    p->head = pk->next;
    if (!p->head) p->tail = NULL;

    uint32_t n = pk->len < packetLen ? pk->len : packetLen;
    if (pPacket) memcpy(pPacket, pk->data, n);
    if (pRecvLen) *pRecvLen = n;
    if (pAddr)
    {
        memset(pAddr, 0, sizeof(*pAddr));
        pAddr->Timestamp = now_ns() / 100;
        pAddr->Layer = (uint32_t)p->layer;
        pAddr->Sniffed = (p->flags & WINDIVERT_FLAG_SNIFF) != 0;
        pAddr->Outbound = (uint32_t)pk->outbound;
        pAddr->IPv6 = (pk->data[0] >> 4) == 6;
        pAddr->IPChecksum = pAddr->TCPChecksum = pAddr->UDPChecksum = 1;
        pAddr->Network.IfIdx = 1;
    }
    int truncated = pk->len > packetLen;
    free(pk);
    release(p);
    return truncated ? fail(ERROR_INSUFFICIENT_BUFFER) : 1;
}

EXPORT BOOL WinDivertSend(HANDLE h, const void *pPacket, uint32_t packetLen, uint32_t *pSendLen, const WINDIVERT_ADDRESS *pAddr)
{
    if (!pPacket || !pAddr || packetLen < 20 || packetLen > 0xFFFF)
        return fail(ERROR_INVALID_PARAMETER);
    handle *p = acquire(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (p->flags & WINDIVERT_FLAG_RECV_ONLY || p->shut_send)
    {
        int err = p->shut_send ? ERROR_NO_DATA : ERROR_INVALID_PARAMETER;
        release(p);
        return fail(err);
    }
    if (p->sendlog)
    {
        int64_t now = now_ns();
        fprintf(p->sendlog, "%lld %s %u %lld\n", (long long)now, pAddr->Outbound ? "out" : "in", packetLen,
                (long long)(now - pAddr->Timestamp * 100));
        fflush(p->sendlog);
    }
    if (pSendLen) *pSendLen = packetLen;
    release(p);
    return 1;
}

EXPORT BOOL WinDivertSetParam(HANDLE h, int param, uint64_t value)
{
    static const uint64_t lo[] = {32, 100, 65536}, hi[] = {16384, 16000, 33554432};
    /* QUEUE_LENGTH, QUEUE_TIME (ms), QUEUE_SIZE (bytes); VERSION_MAJOR/MINOR are read-only. */
    if (param < 0 || param > 2 || value < lo[param] || value > hi[param])
        return fail(ERROR_INVALID_PARAMETER);
    handle *p = acquire(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    release(p);
    return 1;
}

EXPORT BOOL WinDivertShutdown(HANDLE h, int how)
{
    if (how < WINDIVERT_SHUTDOWN_RECV || how > (WINDIVERT_SHUTDOWN_RECV | WINDIVERT_SHUTDOWN_SEND))
        return fail(ERROR_INVALID_PARAMETER);
    handle *p = acquire(h);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    if (how & WINDIVERT_SHUTDOWN_RECV) p->shut_recv = 1;
    if (how & WINDIVERT_SHUTDOWN_SEND) p->shut_send = 1;
    pthread_cond_broadcast(&p->cond);
    release(p);
    return 1;
}

EXPORT BOOL WinDivertClose(HANDLE h)
{
    handle *p = find(h, 1);
    if (!p)
        return fail(ERROR_INVALID_HANDLE);
    p->closing = 1;
    pthread_cond_broadcast(&p->cond);
    while (p->busy > 0)
        pthread_cond_wait(&p->cond, &p->lock);
    pthread_mutex_unlock(&p->lock);
    free_queue(p);
    if (p->sendlog) fclose(p->sendlog);
    pthread_cond_destroy(&p->cond);
    pthread_mutex_destroy(&p->lock);
    free(p);
    return 1;
}

/* One's-complement sum of big-endian 16-bit words. */
static uint32_t sum16(const uint8_t *d, uint32_t n, uint32_t s)
{
    for (; n > 1; d += 2, n -= 2) s += (uint32_t)(d[0] << 8 | d[1]);
    if (n) s += (uint32_t)d[0] << 8;
    return s;
}

static uint16_t fold(uint32_t s)
{
    while (s >> 16) s = (s & 0xFFFF) + (s >> 16);
    return (uint16_t)~s;
}

EXPORT BOOL WinDivertHelperCalcChecksums(void *pPacket, uint32_t packetLen, WINDIVERT_ADDRESS *pAddr, uint64_t flags)
{
    /* IPv4 only (PacketForge's packets); flags (the NO_*_CHECKSUM bits) are not used by the callers. */
    (void)flags;
    uint8_t *pk = pPacket;
    if (!pk || packetLen < 20 || (pk[0] >> 4) != 4)
        return fail(ERROR_INVALID_PARAMETER);
    uint32_t hdr = (pk[0] & 0x0F) * 4u, len = (uint32_t)(pk[2] << 8 | pk[3]);
    if (hdr < 20 || len < hdr || len > packetLen)
        return fail(ERROR_INVALID_PARAMETER);
    pk[10] = pk[11] = 0;
    uint16_t c = fold(sum16(pk, hdr, 0));
    pk[10] = (uint8_t)(c >> 8), pk[11] = (uint8_t)c;

    int proto = pk[9];
    uint8_t *t = pk + hdr;
    uint32_t tlen = len - hdr;
    int off = proto == 6 && tlen >= 20 ? 16 : proto == 17 && tlen >= 8 ? 6 : -1;
    if (off >= 0)
    {
        t[off] = t[off + 1] = 0;
        c = fold(sum16(t, tlen, sum16(pk + 12, 8, 0) + (uint32_t)proto + tlen));
        if (proto == 17 && c == 0) c = 0xFFFF;
        t[off] = (uint8_t)(c >> 8), t[off + 1] = (uint8_t)c;
    }
    if (pAddr)
        pAddr->IPChecksum = pAddr->TCPChecksum = pAddr->UDPChecksum = 1;
    return 1;
}
