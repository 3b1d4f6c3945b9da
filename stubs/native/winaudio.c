/*
 * Stand-in for Windows' audio libraries winmm.dll and dsound.dll, which can't be had here. It
 * exports the functions that 003's PInvoke declarations call. DirectSound enumeration shows the
 * primary driver and one device each for playback ("Jalsarix Playback") and capture ("Jalsarix
 * Capture"). waveOut appends the samples it is given to the file named by the setting
 * JALSARIX_PLAYBACK_FILE (or drops them when it is not set); waveIn returns a computed 1 kHz tone,
 * one buffer per buffer duration.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u

typedef struct {
    uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} waveformat_t;

typedef struct wavehdr {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
    uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved;
} wavehdr_t;

typedef struct { FILE *out; waveformat_t fmt; long frame; } wave_t;
typedef int (*enum_cb)(void *guid, const char *desc, const char *module, void *ctx);

static unsigned char device_guid[16] = { 'J', 'A', 'L', 'S' };

static void enumerate(enum_cb cb, void *ctx, const char *name)
{
    if (cb(NULL, "Primary Sound Driver", "", ctx)) cb(device_guid, name, "jalsarix", ctx);
}

int DirectSoundEnumerateA(enum_cb cb, void *ctx) { enumerate(cb, ctx, "Jalsarix Playback"); return 0; }
int DirectSoundCaptureEnumerateA(enum_cb cb, void *ctx) { enumerate(cb, ctx, "Jalsarix Capture"); return 0; }

uint32_t waveOutGetNumDevs(void) { return 1; }
uint32_t waveInGetNumDevs(void) { return 1; }

static int wave_open(wave_t **h, uint32_t id, const waveformat_t *fmt, int playback)
{
    const char *file = getenv("JALSARIX_PLAYBACK_FILE");
    if (id != 0) return MMSYSERR_BADDEVICEID;
    *h = calloc(1, sizeof **h);
    (*h)->fmt = *fmt;
    if (playback && file) (*h)->out = fopen(file, "ab");
    return MMSYSERR_NOERROR;
}

int waveOutOpen(wave_t **h, uint32_t id, const waveformat_t *fmt, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)cb; (void)inst; (void)flags;
    return wave_open(h, id, fmt, 1);
}

int waveInOpen(wave_t **h, uint32_t id, const waveformat_t *fmt, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)cb; (void)inst; (void)flags;
    return wave_open(h, id, fmt, 0);
}

static int prepare(wave_t *h, wavehdr_t *hdr, uint32_t size) { (void)h; (void)size; hdr->dwFlags |= WHDR_PREPARED; return 0; }
static int unprepare(wave_t *h, wavehdr_t *hdr, uint32_t size) { (void)h; (void)size; hdr->dwFlags &= ~WHDR_PREPARED; return 0; }
int waveOutPrepareHeader(wave_t *h, wavehdr_t *hdr, uint32_t size) { return prepare(h, hdr, size); }
int waveOutUnprepareHeader(wave_t *h, wavehdr_t *hdr, uint32_t size) { return unprepare(h, hdr, size); }
int waveInPrepareHeader(wave_t *h, wavehdr_t *hdr, uint32_t size) { return prepare(h, hdr, size); }
int waveInUnprepareHeader(wave_t *h, wavehdr_t *hdr, uint32_t size) { return unprepare(h, hdr, size); }

/* The samples are played at once: written to the playback file. */
int waveOutWrite(wave_t *h, wavehdr_t *hdr, uint32_t size)
{
    (void)size;
    if (h->out) { fwrite(hdr->lpData, 1, hdr->dwBufferLength, h->out); fflush(h->out); }
    hdr->dwFlags |= WHDR_DONE;
    return MMSYSERR_NOERROR;
}

/* Records one buffer: waits for its duration, then fills it with the tone. */
int waveInAddBuffer(wave_t *h, wavehdr_t *hdr, uint32_t size)
{
    uint32_t bytes = h->fmt.wBitsPerSample / 8, frames = hdr->dwBufferLength / h->fmt.nBlockAlign, f, c;
    (void)size;
    usleep((useconds_t)(1e6 * frames / h->fmt.nSamplesPerSec));
    for (f = 0; f < frames; f++, h->frame++) {
        double v = sin(2 * M_PI * 1000 * h->frame / h->fmt.nSamplesPerSec);
        for (c = 0; c < h->fmt.nChannels; c++) {
            char *o = hdr->lpData + (f * h->fmt.nChannels + c) * bytes;
            if (bytes == 2) { int16_t s = (int16_t)(v * 8000); o[0] = (char)(s & 0xff); o[1] = (char)(s >> 8); }
            else o[0] = (char)(128 + v * 60);
        }
    }
    hdr->dwBytesRecorded = frames * h->fmt.nBlockAlign;
    hdr->dwFlags |= WHDR_DONE;
    return MMSYSERR_NOERROR;
}

int waveInStart(wave_t *h) { (void)h; return 0; }
int waveOutReset(wave_t *h) { (void)h; return 0; }
int waveInReset(wave_t *h) { (void)h; return 0; }

static int wave_close(wave_t *h) { if (h->out) fclose(h->out); free(h); return 0; }
int waveOutClose(wave_t *h) { return wave_close(h); }
int waveInClose(wave_t *h) { return wave_close(h); }
