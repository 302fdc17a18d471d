/* Stand-in for Windows' winmm: the microphone. waveIn* deliver 16 kHz mono 16-bit PCM at real-time
   pace from what the host feeds (mic_feed), and silence between. mic_devices sets the device list. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; void *dwUser;
                 uint32_t dwFlags, dwLoops; void *lpNext, *reserved; } WAVEHDR;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32];
                 uint32_t dwFormats; uint16_t wChannels, wReserved1; } WAVEINCAPS;
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, MAXQ = 64, BYTES_PER_SEC = 32000 };

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static char devices[8][32] = { "Stand-in Microphone" };
static int ndevices = 1;
static unsigned char *feed; static size_t feed_len, feed_pos;
static WAVEHDR *queue[MAXQ]; static int nqueue;
static int running, open_count;
static pthread_t thread;

void mic_devices(const char *names)
{
    pthread_mutex_lock(&mu);
    ndevices = 0;
    while (names && *names && ndevices < 8)
    {
        const char *end = strchr(names, ';');
        size_t n = end ? (size_t)(end - names) : strlen(names);
        if (n > 31) n = 31;
        memcpy(devices[ndevices], names, n); devices[ndevices++][n] = 0;
        names = end ? end + 1 : names + n;
    }
    pthread_mutex_unlock(&mu);
}

void mic_feed(const unsigned char *pcm, int bytes)
{
    pthread_mutex_lock(&mu);
    size_t left = feed_len - feed_pos;
    unsigned char *b = malloc(left + bytes);
    if (left) memcpy(b, feed + feed_pos, left);
    memcpy(b + left, pcm, bytes);
    free(feed); feed = b; feed_len = left + bytes; feed_pos = 0;
    pthread_mutex_unlock(&mu);
}

/* Bytes fed and not yet delivered to a buffer. */
int mic_pending(void) { pthread_mutex_lock(&mu); int n = (int)(feed_len - feed_pos); pthread_mutex_unlock(&mu); return n; }

static void *capture(void *arg)
{
    (void)arg;
    struct timespec next; clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;)
    {
        pthread_mutex_lock(&mu);
        if (!running) { pthread_mutex_unlock(&mu); break; }
        long wait_ns = 20000000;
        if (nqueue > 0)
        {
            WAVEHDR *h = queue[0];
            memmove(queue, queue + 1, sizeof(queue[0]) * --nqueue);
            size_t n = h->dwBufferLength, have = feed_len - feed_pos;
            size_t take = have < n ? have : n;
            memcpy(h->lpData, feed + feed_pos, take);
            memset(h->lpData + take, 0, n - take);
            feed_pos += take;
            h->dwBytesRecorded = (uint32_t)n;
            h->dwFlags |= WHDR_DONE;
            wait_ns = (long)(n * 1000000000LL / BYTES_PER_SEC);
        }
        pthread_mutex_unlock(&mu);
        next.tv_nsec += wait_ns;
        while (next.tv_nsec >= 1000000000L) { next.tv_nsec -= 1000000000L; next.tv_sec++; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    return NULL;
}

uint32_t waveInGetNumDevs(void) { return (uint32_t)ndevices; }

int waveInGetDevCapsW(uintptr_t id, WAVEINCAPS *caps, uint32_t size)
{
    if (id >= (uintptr_t)ndevices || size < sizeof(WAVEINCAPS)) return 2; /* MMSYSERR_BADDEVICEID */
    memset(caps, 0, sizeof *caps);
    for (int i = 0; i < 31 && devices[id][i]; i++) caps->szPname[i] = (unsigned char)devices[id][i];
    caps->wChannels = 1;
    return 0;
}

int waveInOpen(void **hwi, intptr_t id, const void *fmt, void *cb, void *inst, uint32_t flags)
{
    (void)fmt; (void)cb; (void)inst; (void)flags;
    if (ndevices == 0 || id >= ndevices) return 2;
    pthread_mutex_lock(&mu); open_count++; nqueue = 0; pthread_mutex_unlock(&mu);
    *hwi = (void *)(intptr_t)open_count;
    return 0;
}

int waveInPrepareHeader(void *hwi, WAVEHDR *h, uint32_t size) { (void)hwi; (void)size; h->dwFlags |= WHDR_PREPARED; return 0; }
int waveInUnprepareHeader(void *hwi, WAVEHDR *h, uint32_t size) { (void)hwi; (void)size; h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(void *hwi, WAVEHDR *h, uint32_t size)
{
    (void)hwi; (void)size;
    pthread_mutex_lock(&mu);
    int rc = nqueue < MAXQ ? (queue[nqueue++] = h, 0) : 1;
    pthread_mutex_unlock(&mu);
    return rc;
}

int waveInStart(void *hwi)
{
    (void)hwi;
    pthread_mutex_lock(&mu);
    int start = !running; running = 1;
    pthread_mutex_unlock(&mu);
    if (start) pthread_create(&thread, NULL, capture, NULL);
    return 0;
}

int waveInReset(void *hwi)
{
    (void)hwi;
    pthread_mutex_lock(&mu);
    int stop = running; running = 0;
    for (int i = 0; i < nqueue; i++) queue[i]->dwFlags |= WHDR_DONE;
    nqueue = 0;
    pthread_mutex_unlock(&mu);
    if (stop) pthread_join(thread, NULL);
    return 0;
}

int waveInClose(void *hwi) { return waveInReset(hwi); }
