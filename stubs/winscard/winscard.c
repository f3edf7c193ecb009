/*
 * Stand-in for Windows' Winscard.dll: the PC/SC functions that SmartCard.PCSC.Native
 * imports, with Windows' ABI (32-bit DWORD and LONG, 8-byte SCARD_IO_REQUEST, 36-byte ATR in
 * SCARD_READERSTATE, SCARD_CTL_CODE control codes), handed on to pcsclite (libpcsclite.so.1),
 * whose ABI on 64-bit Linux differs (64-bit DWORD, 16-byte SCARD_IO_REQUEST, 33-byte ATR).
 * Reader names are 8-bit here: Mono marshals SmartCard.PCSC.Native's strings, its Ansi char[] and the LPTStr
 * field of SCARD_READERSTATE as UTF-8, even under CharSet.Unicode.
 * Mono loads it for "Winscard.dll" through SmartCard.PCSC.Native.dll.config.
 *
 * pcsclite holds a context's lock for the whole of a blocking SCardGetStatusChange, so a wait
 * here polls pcsclite with a zero timeout in short slices and sleeps between them, outside the
 * lock; SCardCancel on the context ends such a wait with SCARD_E_CANCELLED, as does the end of
 * the Mono runtime or of the calling thread's AppDomain.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int32_t WLONG;
typedef uint32_t WDWORD;
typedef long PLONG;            /* pcsclite LONG */
typedef unsigned long PDWORD;  /* pcsclite DWORD */
typedef intptr_t HCTX;         /* SCARDCONTEXT / SCARDHANDLE: pointer-sized in both */

#define SCARD_E_CANCELLED 0x80100002L
#define SCARD_E_TIMEOUT 0x8010000AL
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008L
#define SCARD_ATTR_ATR_STRING 0x00090303u
#define SCARD_E_NO_SERVICE 0x8010001DL
#define WIN_INFINITE 0xFFFFFFFFu
#define SLICE_MS 50

typedef struct { WDWORD dwProtocol, cbPciLength; } WIN_IO_REQUEST;
typedef struct { PDWORD dwProtocol, cbPciLength; } PCSC_IO_REQUEST;

typedef struct {
    const char *szReader;
    void *pvUserData;
    WDWORD dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[36];
} WIN_READERSTATE;

typedef struct {
    const char *szReader;
    void *pvUserData;
    PDWORD dwCurrentState, dwEventState, cbAtr;
    unsigned char rgbAtr[33];
} PCSC_READERSTATE;

static void *lib;

static void *sym(const char *name)
{
    if (!lib)
        lib = dlopen("libpcsclite.so.1", RTLD_NOW | RTLD_LOCAL);
    return lib ? dlsym(lib, name) : NULL;
}

#define FORWARD(name, proto) \
    static PLONG (*p_##name) proto; \
    if (!p_##name) p_##name = (PLONG (*) proto) sym(#name); \
    if (!p_##name) return (WLONG) SCARD_E_NO_SERVICE;

/* Cancel counters per context: a wait that sees its context's counter change was cancelled. */
#define MAX_CTX 256
static struct { HCTX ctx; unsigned long count; } cancels[MAX_CTX];
static pthread_mutex_t cancels_lock = PTHREAD_MUTEX_INITIALIZER;

static unsigned long cancel_count(HCTX ctx, int increment)
{
    unsigned long n = 0;
    int i, free_slot = -1;
    pthread_mutex_lock(&cancels_lock);
    for (i = 0; i < MAX_CTX; i++) {
        if (cancels[i].ctx == ctx) break;
        if (free_slot < 0 && cancels[i].ctx == 0) free_slot = i;
    }
    if (i == MAX_CTX && free_slot >= 0) {
        i = free_slot;
        cancels[i].ctx = ctx;
        cancels[i].count = 0;
    }
    if (i < MAX_CTX) {
        if (increment) cancels[i].count++;
        n = cancels[i].count;
    }
    pthread_mutex_unlock(&cancels_lock);
    return n;
}

static void forget_context(HCTX ctx)
{
    int i;
    pthread_mutex_lock(&cancels_lock);
    for (i = 0; i < MAX_CTX; i++)
        if (cancels[i].ctx == ctx) cancels[i].ctx = 0;
    pthread_mutex_unlock(&cancels_lock);
}

WLONG SCardEstablishContext(WDWORD scope, const void *r1, const void *r2, HCTX *ctx)
{
    FORWARD(SCardEstablishContext, (PDWORD, const void *, const void *, HCTX *));
    return (WLONG) p_SCardEstablishContext(scope, r1, r2, ctx);
}

WLONG SCardReleaseContext(HCTX ctx)
{
    FORWARD(SCardReleaseContext, (HCTX));
    forget_context(ctx);
    return (WLONG) p_SCardReleaseContext(ctx);
}

WLONG SCardListReaders(HCTX ctx, const char *groups, char *readers, WDWORD *size)
{
    FORWARD(SCardListReaders, (HCTX, const char *, char *, PDWORD *));
    PDWORD n = *size;
    PLONG rv = p_SCardListReaders(ctx, groups, readers, &n);
    *size = (WDWORD) n;
    return (WLONG) rv;
}

WLONG SCardFreeMemory(HCTX ctx, const void *mem)
{
    FORWARD(SCardFreeMemory, (HCTX, const void *));
    return (WLONG) p_SCardFreeMemory(ctx, mem);
}

WLONG SCardConnect(HCTX ctx, const char *reader, WDWORD share, WDWORD protocols, HCTX *card,
    WDWORD *active)
{
    FORWARD(SCardConnect, (HCTX, const char *, PDWORD, PDWORD, HCTX *, PDWORD *));
    PDWORD a = 0;
    PLONG rv = p_SCardConnect(ctx, reader, share, protocols, card, &a);
    *active = (WDWORD) a;
    return (WLONG) rv;
}

/* pcscd can hold a disconnect back for good (it waits on the reader for another handle), and
 * SmartCard.PCSC.Native disconnects in its handles' finalizer: a stuck finalizer stops Mono's AppDomain unload and
 * exit. Windows' SCardDisconnect returns, so here the disconnect runs on its own thread and the
 * call returns after at most two seconds; the handle is released when pcscd gets to it. */
struct disconnect {
    PLONG (*call)(HCTX, PDWORD);
    HCTX card;
    PDWORD disposition;
    PLONG rv;
    int done, users;
    pthread_mutex_t lock;
    pthread_cond_t cond;
};

static void disconnect_release(struct disconnect *d)
{
    int last;
    pthread_mutex_lock(&d->lock);
    last = --d->users == 0;
    pthread_mutex_unlock(&d->lock);
    if (last) free(d);
}

static void *disconnect_run(void *arg)
{
    struct disconnect *d = arg;
    PLONG rv = d->call(d->card, d->disposition);
    pthread_mutex_lock(&d->lock);
    d->rv = rv;
    d->done = 1;
    pthread_cond_signal(&d->cond);
    pthread_mutex_unlock(&d->lock);
    disconnect_release(d);
    return NULL;
}

WLONG SCardDisconnect(HCTX card, WDWORD disposition)
{
    FORWARD(SCardDisconnect, (HCTX, PDWORD));
    struct disconnect *d = calloc(1, sizeof *d);
    struct timespec until;
    pthread_t thread;
    PLONG rv;
    if (!d) return (WLONG) p_SCardDisconnect(card, disposition);
    d->call = p_SCardDisconnect;
    d->card = card;
    d->disposition = disposition;
    d->users = 2;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->cond, NULL);
    if (pthread_create(&thread, NULL, disconnect_run, d) != 0) {
        free(d);
        return (WLONG) p_SCardDisconnect(card, disposition);
    }
    pthread_detach(thread);
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += 2;
    pthread_mutex_lock(&d->lock);
    while (!d->done && pthread_cond_timedwait(&d->cond, &d->lock, &until) == 0)
        ;
    rv = d->done ? d->rv : 0; /* SCARD_S_SUCCESS */
    pthread_mutex_unlock(&d->lock);
    disconnect_release(d);
    return (WLONG) rv;
}

WLONG SCardGetAttrib(HCTX card, WDWORD attr, unsigned char *buf, WDWORD *size)
{
    FORWARD(SCardGetAttrib, (HCTX, PDWORD, unsigned char *, PDWORD *));
    PDWORD n = *size;
    if (attr == SCARD_ATTR_ATR_STRING) {
        /* Windows answers the ATR itself; pcsclite asks the driver, and vpcd's has no ATR tag. */
        FORWARD(SCardStatus, (HCTX, char *, PDWORD *, PDWORD *, PDWORD *, unsigned char *,
            PDWORD *));
        unsigned char atr[33];
        PDWORD readerLen = 0, state = 0, protocol = 0, atrLen = sizeof atr;
        PLONG rv = p_SCardStatus(card, NULL, &readerLen, &state, &protocol, atr, &atrLen);
        if (rv != 0) return (WLONG) rv;
        *size = (WDWORD) atrLen;
        if (buf == NULL) return 0;
        if (n < atrLen) return (WLONG) SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(buf, atr, atrLen);
        return 0;
    }
    PLONG rv = p_SCardGetAttrib(card, attr, buf, &n);
    *size = (WDWORD) n;
    return (WLONG) rv;
}

WLONG SCardTransmit(HCTX card, const WIN_IO_REQUEST *sendPci, const unsigned char *send,
    WDWORD sendSize, WIN_IO_REQUEST *recvPci, unsigned char *recv, WDWORD *recvSize)
{
    FORWARD(SCardTransmit, (HCTX, const PCSC_IO_REQUEST *, const unsigned char *, PDWORD,
        PCSC_IO_REQUEST *, unsigned char *, PDWORD *));
    PCSC_IO_REQUEST s = { sendPci ? sendPci->dwProtocol : 0, sizeof(PCSC_IO_REQUEST) };
    PCSC_IO_REQUEST r = { recvPci ? recvPci->dwProtocol : 0, sizeof(PCSC_IO_REQUEST) };
    PDWORD n = *recvSize;
    PLONG rv = p_SCardTransmit(card, &s, send, sendSize, recvPci ? &r : NULL, recv, &n);
    if (recvPci) {
        recvPci->dwProtocol = (WDWORD) r.dwProtocol;
        recvPci->cbPciLength = sizeof(WIN_IO_REQUEST);
    }
    *recvSize = (WDWORD) n;
    return (WLONG) rv;
}

WLONG SCardControl(HCTX card, WDWORD code, const void *in, WDWORD inSize, void *out,
    WDWORD outSize, WDWORD *returned)
{
    FORWARD(SCardControl, (HCTX, PDWORD, const void *, PDWORD, void *, PDWORD, PDWORD *));
    PDWORD n = 0;
    /* Windows SCARD_CTL_CODE(f) = 0x00310000 + 4f; pcsclite's is 0x42000000 + f. */
    PDWORD pcode = ((code & 0xFFFF0000u) == 0x00310000u)
        ? 0x42000000u + ((code & 0xFFFFu) >> 2) : code;
    PLONG rv = p_SCardControl(card, pcode, in, inSize, out, outSize, &n);
    if (returned) *returned = (WDWORD) n;
    return (WLONG) rv;
}

WLONG SCardBeginTransaction(HCTX card)
{
    FORWARD(SCardBeginTransaction, (HCTX));
    return (WLONG) p_SCardBeginTransaction(card);
}

WLONG SCardEndTransaction(HCTX card, WDWORD disposition)
{
    FORWARD(SCardEndTransaction, (HCTX, PDWORD));
    return (WLONG) p_SCardEndTransaction(card, disposition);
}

WLONG SCardCancel(HCTX ctx)
{
    FORWARD(SCardCancel, (HCTX));
    cancel_count(ctx, 1);
    return (WLONG) p_SCardCancel(ctx);
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long) ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

/* On exit (or the unload of their AppDomain) Windows ends background threads wherever they are;
 * Mono waits until each one leaves native code, so a wait ends once Mono's runtime shuts down or
 * the calling thread's domain unloads. */
static int runtime_shutting_down(void)
{
    static int (*shutting_down)(void);
    static void *(*domain_get)(void);
    static int (*domain_unloading)(void *);
    static int looked_up;
    if (!looked_up) {
        shutting_down = (int (*)(void)) dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
        domain_get = (void *(*)(void)) dlsym(RTLD_DEFAULT, "mono_domain_get");
        domain_unloading = (int (*)(void *)) dlsym(RTLD_DEFAULT, "mono_domain_is_unloading");
        looked_up = 1;
    }
    if (domain_get && domain_unloading && domain_get() && domain_unloading(domain_get()))
        return 1;
    return shutting_down ? shutting_down() : 0;
}

WLONG SCardGetStatusChange(HCTX ctx, WDWORD timeout, WIN_READERSTATE *states, WDWORD count)
{
    FORWARD(SCardGetStatusChange, (HCTX, PDWORD, PCSC_READERSTATE *, PDWORD));
    PCSC_READERSTATE *ps = calloc(count ? count : 1, sizeof(PCSC_READERSTATE));
    unsigned long cancelled = cancel_count(ctx, 0);
    long long deadline = now_ms() + timeout;
    PLONG rv;
    WDWORD i;
    if (!ps) return (WLONG) 0x80100006L; /* SCARD_E_NO_MEMORY */
    for (i = 0; i < count; i++) {
        ps[i].szReader = states[i].szReader;
        ps[i].pvUserData = states[i].pvUserData;
        ps[i].dwCurrentState = states[i].dwCurrentState;
    }
    for (;;) {
        rv = p_SCardGetStatusChange(ctx, 0, ps, count);
        if (rv != SCARD_E_TIMEOUT || timeout == 0) break;
        if (cancel_count(ctx, 0) != cancelled || runtime_shutting_down()) {
            rv = SCARD_E_CANCELLED;
            break;
        }
        if (timeout != WIN_INFINITE && now_ms() >= deadline) break;
        usleep(SLICE_MS * 1000);
    }
    for (i = 0; i < count; i++) {
        PDWORD n = ps[i].cbAtr > 33 ? 33 : ps[i].cbAtr;
        states[i].dwEventState = (WDWORD) ps[i].dwEventState;
        states[i].cbAtr = (WDWORD) n;
        memset(states[i].rgbAtr, 0, sizeof states[i].rgbAtr);
        memcpy(states[i].rgbAtr, ps[i].rgbAtr, n);
    }
    free(ps);
    return (WLONG) rv;
}
