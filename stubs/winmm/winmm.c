/* Stand-in for Windows' winmm.dll (the MME waveOut* API) on Linux, for the tests only.
 * NAudio's WaveOutEvent calls these functions; here no sound is made. A thread per open
 * device takes each written buffer into its own memory when it begins to play it, as a
 * driver does, so it clears WHDR_INQUEUE and sets WHDR_DONE at once; it then times that
 * buffer at real-time pace (length / average bytes per second) and counts it in the position
 * when its time has passed. The CALLBACK_EVENT handle is never signalled: WaveOutEvent polls
 * the flags every DesiredLatency ms, and finds its buffers handed back by then.
 * Built by tests/DordaNia.Tests/DordaNia.Tests.csproj to libwinmm.dll.so, the name .NET
 * on Linux probes for DllImport("winmm.dll"). Layouts are those of 64-bit Windows. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

enum { NOERROR = 0, MMSYSERR_INVALHANDLE = 5, MMSYSERR_INVALPARAM = 11, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct { uint32_t wType, cb, pad; } MMTIME; /* TIME_BYTES = 4 */

typedef struct {
    pthread_t thread;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    WAVEHDR *head, *tail;
    int64_t left_ns;  /* time still to play of the buffer taken; < 0 = none taken */
    uint32_t avg_bytes, volume, played, gen, taken;  /* gen: bumped when it is dropped */
    int paused, closing;
} Device;

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
}

static void finish(WAVEHDR *h)
{
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

static void *player(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->closing) {
        if (d->paused || (d->left_ns < 0 && !d->head)) { pthread_cond_wait(&d->cv, &d->mu); continue; }
        if (d->left_ns < 0) {                       /* take the head and hand it back */
            WAVEHDR *h = d->head;
            d->head = h->lpNext;
            if (!d->head) d->tail = NULL;
            d->taken = h->dwBufferLength;
            d->left_ns = (int64_t)d->taken * 1000000000 / d->avg_bytes;
            finish(h);
        }
        uint32_t gen = d->gen;
        int64_t end = now_ns() + d->left_ns;
        struct timespec ts = { end / 1000000000, end % 1000000000 };
        pthread_cond_timedwait(&d->cv, &d->mu, &ts); /* CLOCK_MONOTONIC, see waveOutOpen */
        if (d->gen != gen) continue;                /* reset meanwhile */
        d->left_ns = end - now_ns();
        if (d->left_ns > 0) continue;               /* paused, or woken early */
        d->left_ns = -1;
        d->played += d->taken;
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

uint32_t waveOutGetNumDevs(void) { return 1; }

uint32_t waveOutOpen(Device **out, uintptr_t device, const WAVEFORMATEX *fmt,
                     uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    if (!out || !fmt || !fmt->nAvgBytesPerSec) return MMSYSERR_INVALPARAM;
    Device *d = calloc(1, sizeof *d);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_mutex_init(&d->mu, NULL);
    d->avg_bytes = fmt->nAvgBytesPerSec;
    d->volume = 0xFFFFFFFF;
    d->left_ns = -1;
    pthread_create(&d->thread, NULL, player, d);
    *out = d;
    return NOERROR;
}

uint32_t waveOutPrepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return NOERROR;
}

/* Dequeue h if queued (Windows would answer WAVERR_STILLPLAYING). Caller holds d->mu. */
static void unlink_hdr(Device *d, WAVEHDR *h)
{
    WAVEHDR *prev = NULL;
    for (WAVEHDR *p = d->head; p; prev = p, p = p->lpNext) {
        if (p != h) continue;
        if (prev) prev->lpNext = p->lpNext; else d->head = p->lpNext;
        if (d->tail == p) d->tail = prev;
        return;
    }
}

uint32_t waveOutUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->mu);
    unlink_hdr(d, h);
    h->dwFlags &= ~(WHDR_PREPARED | WHDR_INQUEUE);
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

uint32_t waveOutWrite(Device *d, WAVEHDR *h, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof *h) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->mu);
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

static uint32_t set_paused(Device *d, int paused)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    d->paused = paused;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

uint32_t waveOutPause(Device *d) { return set_paused(d, 1); }
uint32_t waveOutRestart(Device *d) { return set_paused(d, 0); }

/* Marks every queued buffer done, drops the one being timed, rewinds the position and leaves
 * the device unpaused. */
uint32_t waveOutReset(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    for (WAVEHDR *h = d->head; h; h = h->lpNext) finish(h);
    d->head = d->tail = NULL;
    d->left_ns = -1;
    d->gen++;
    d->played = 0;
    d->paused = 0;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

/* Buffers still queued are dropped untouched: their memory may already be gone. */
uint32_t waveOutClose(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    d->closing = 1;
    d->head = d->tail = NULL;
    pthread_cond_signal(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->cv);
    pthread_mutex_destroy(&d->mu);
    free(d);
    return NOERROR;
}

uint32_t waveOutGetPosition(Device *d, MMTIME *t, uint32_t size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!t || size < sizeof *t) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->mu);
    t->wType = 4;
    t->cb = d->played;
    pthread_mutex_unlock(&d->mu);
    return NOERROR;
}

uint32_t waveOutSetVolume(Device *d, uint32_t volume)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    d->volume = volume;
    return NOERROR;
}

uint32_t waveOutGetVolume(Device *d, uint32_t *volume)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!volume) return MMSYSERR_INVALPARAM;
    *volume = d->volume;
    return NOERROR;
}
