/* Stand-in for winmm.dll: a waveOut device that plays buffers at real-time pace into a WAV file, and MCI string commands. */
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include "event.h"

/* ---- log: HAL_WINMM_LOG names a file to append to, else stderr ---- */
static void hal_log(const char *fmt, ...)
{
    const char *path = getenv("HAL_WINMM_LOG");
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    va_list ap;
    va_start(ap, fmt);
    fputs("[winmm] ", f ? f : stderr);
    vfprintf(f ? f : stderr, fmt, ap);
    fputc('\n', f ? f : stderr);
    va_end(ap);
    if (f) fclose(f);
}

static double now_seconds(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* ================= waveOut ================= */

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_ALLOCATED 4
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOTSUPPORTED 8
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_MAPPER 0xFFFFFFFFu
#define CALLBACK_TYPEMASK 0x00070000u
#define CALLBACK_NULL 0u
#define CALLBACK_EVENT 0x00050000u
#define WHDR_DONE 0x01u
#define WHDR_PREPARED 0x02u
#define WHDR_INQUEUE 0x10u
#define DEVICE_MAGIC 0x574f5554u /* "WOUT" */

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext; /* the device links its queue through this, as the driver owns queued headers */
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct {
    uint32_t magic;
    WAVEFORMATEX fmt;
    void *event;
    FILE *wav;
    char path[1024];
    uint32_t data_bytes;
    WAVEHDR *head, *tail;
    double clock;       /* when the audio queued so far finishes playing */
    unsigned reset_gen; /* bumped by waveOutReset, so the player drops the buffer it waits on */
    int closing;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t cond;
} device;

static pthread_mutex_t open_lock = PTHREAD_MUTEX_INITIALIZER;
static device *open_device; /* one output device at a time */

static void put32(unsigned char *p, uint32_t v) { for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i)); }
static void put16(unsigned char *p, uint16_t v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); }

/* Writes the 44-byte header for the data so far; called after every buffer, so the file is always a valid WAV. */
static void write_wav_header(device *d)
{
    unsigned char h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + d->data_bytes); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); put16(h + 20, 1); put16(h + 22, d->fmt.nChannels); put32(h + 24, d->fmt.nSamplesPerSec);
    put32(h + 28, d->fmt.nAvgBytesPerSec); put16(h + 32, d->fmt.nBlockAlign); put16(h + 34, d->fmt.wBitsPerSample);
    memcpy(h + 36, "data", 4); put32(h + 40, d->data_bytes);
    fseek(d->wav, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, d->wav);
    fseek(d->wav, 0, SEEK_END);
    fflush(d->wav);
}

static void abs_time(double t, struct timespec *ts)
{
    ts->tv_sec = (time_t)t;
    ts->tv_nsec = (long)((t - (double)ts->tv_sec) * 1e9);
}

/* The device: takes the head buffer, writes its PCM, waits its playing time, then hands it back done. */
static void *player(void *arg)
{
    device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        WAVEHDR *h = d->head;
        if (!h) { pthread_cond_wait(&d->cond, &d->lock); continue; }
        if (fwrite(h->lpData, 1, h->dwBufferLength, d->wav) == h->dwBufferLength) d->data_bytes += h->dwBufferLength;
        write_wav_header(d);
        d->clock += (double)h->dwBufferLength / d->fmt.nAvgBytesPerSec;
        struct timespec until;
        abs_time(d->clock, &until);
        unsigned gen = d->reset_gen;
        while (!d->closing && gen == d->reset_gen && pthread_cond_timedwait(&d->cond, &d->lock, &until) == 0) { }
        if (d->closing || gen != d->reset_gen) continue;
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        h->lpNext = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        if (d->event) hal_event_set(d->event);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static device *get_device(void *handle)
{
    device *d = handle;
    return d && d == open_device && d->magic == DEVICE_MAGIC ? d : NULL;
}

int waveOutOpen(void **phwo, uint32_t deviceId, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)instance;
    if (!phwo || !fmt) return MMSYSERR_INVALPARAM;
    if (deviceId != WAVE_MAPPER && deviceId != 0) return MMSYSERR_BADDEVICEID;
    uint32_t kind = flags & CALLBACK_TYPEMASK;
    if (kind != CALLBACK_NULL && kind != CALLBACK_EVENT) return MMSYSERR_NOTSUPPORTED;
    if (kind == CALLBACK_EVENT && !hal_event_valid((void *)callback)) return MMSYSERR_INVALPARAM;
    if (fmt->wFormatTag != 1 || fmt->nChannels < 1 || fmt->nChannels > 2 || (fmt->wBitsPerSample != 8 && fmt->wBitsPerSample != 16)
        || fmt->nSamplesPerSec < 1000 || fmt->nBlockAlign != fmt->nChannels * fmt->wBitsPerSample / 8
        || fmt->nAvgBytesPerSec != fmt->nSamplesPerSec * fmt->nBlockAlign)
        return WAVERR_BADFORMAT;
    pthread_mutex_lock(&open_lock);
    if (open_device) { pthread_mutex_unlock(&open_lock); return MMSYSERR_ALLOCATED; }
    device *d = calloc(1, sizeof *d);
    const char *path = getenv("HAL_WAVEOUT");
    snprintf(d->path, sizeof d->path, "%s", path && *path ? path : "waveout.wav");
    d->wav = fopen(d->path, "wb");
    if (!d->wav) {
        pthread_mutex_unlock(&open_lock);
        hal_log("waveOutOpen: cannot write %s", d->path);
        free(d);
        return MMSYSERR_ERROR;
    }
    d->magic = DEVICE_MAGIC;
    d->fmt = *fmt;
    d->event = kind == CALLBACK_EVENT ? (void *)callback : NULL;
    d->clock = now_seconds(); /* the output runs from the open; silence until the first buffer */
    write_wav_header(d);
    pthread_mutex_init(&d->lock, NULL);
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cond, &attr);
    pthread_condattr_destroy(&attr);
    pthread_create(&d->thread, NULL, player, d);
    open_device = d;
    pthread_mutex_unlock(&open_lock);
    hal_log("waveOutOpen: %u Hz, %u ch, %u bit -> %s", fmt->nSamplesPerSec, fmt->nChannels, fmt->wBitsPerSample, d->path);
    *phwo = d;
    if (d->event) hal_event_set(d->event); /* WOM_OPEN */
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
    if (!get_device(hwo)) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR) || !h->lpData) return MMSYSERR_INVALPARAM;
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(void *hwo, WAVEHDR *h, uint32_t size)
{
    device *d = get_device(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    int queued = (h->dwFlags & WHDR_INQUEUE) != 0;
    if (!queued) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return queued ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
}

int waveOutWrite(void *hwo, WAVEHDR *h, uint32_t size)
{
    device *d = get_device(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    if (h->dwFlags & WHDR_INQUEUE) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    double now = now_seconds();
    if (!d->head && d->clock < now) { /* the queue ran dry (or was reset): playback restarts now; the silence meanwhile goes to the file */
        static const char zeros[4096];
        for (uint32_t gap = d->clock > 0 ? (uint32_t)((now - d->clock) * d->fmt.nSamplesPerSec) * d->fmt.nBlockAlign : 0, n; gap > 0; gap -= n)
            if (fwrite(zeros, 1, n = gap < sizeof zeros ? gap : sizeof zeros, d->wav) == n) d->data_bytes += n;
        d->clock = now;
    }
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* Stops playback and hands every queued buffer back, marked done. */
int waveOutReset(void *hwo)
{
    device *d = get_device(hwo);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head, *next; h; h = next) {
        next = h->lpNext;
        h->lpNext = NULL;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        if (d->event) hal_event_set(d->event);
    }
    d->head = d->tail = NULL;
    d->clock = 0;
    d->reset_gen++;
    pthread_cond_broadcast(&d->cond);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(void *hwo)
{
    pthread_mutex_lock(&open_lock);
    device *d = get_device(hwo);
    if (!d) { pthread_mutex_unlock(&open_lock); return MMSYSERR_INVALHANDLE; }
    pthread_mutex_lock(&d->lock);
    int busy = d->head != NULL;
    if (!busy) { d->closing = 1; pthread_cond_broadcast(&d->cond); }
    pthread_mutex_unlock(&d->lock);
    if (busy) { pthread_mutex_unlock(&open_lock); return WAVERR_STILLPLAYING; }
    pthread_join(d->thread, NULL);
    open_device = NULL;
    pthread_mutex_unlock(&open_lock);
    write_wav_header(d);
    fclose(d->wav);
    hal_log("waveOutClose: %u bytes (%.2f s) written to %s", d->data_bytes, (double)d->data_bytes / d->fmt.nAvgBytesPerSec, d->path);
    if (d->event) hal_event_set(d->event); /* WOM_CLOSE */
    d->magic = 0;
    pthread_cond_destroy(&d->cond);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return MMSYSERR_NOERROR;
}

/* ================= MCI command strings ================= */

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_MISSING_COMMAND_STRING 267
#define MCIERR_BAD_INTEGER 270
#define MCIERR_MISSING_PARAMETER 273
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_EXTENSION_NOT_FOUND 281
#define MCIERR_OUTOFRANGE 282
#define MCIERR_DUPLICATE_ALIAS 289

enum { STOPPED, PLAYING, PAUSED };
static const char *mode_names[] = { "stopped", "playing", "paused" };

typedef struct alias {
    char name[256], path[1024], type[32];
    int mode, repeat, volume;
    double position; /* seconds, as of `since` */
    double since;    /* when the device last started playing */
    struct alias *next;
} alias;

static pthread_mutex_t mci_lock = PTHREAD_MUTEX_INITIALIZER;
static alias *aliases;

static const struct { int code; const char *text; } mci_errors[] = {
    { MCIERR_UNRECOGNIZED_KEYWORD, "The specified command includes an unrecognized keyword." },
    { MCIERR_UNRECOGNIZED_COMMAND, "The specified command is not a recognized MCI command." },
    { MCIERR_INVALID_DEVICE_NAME, "The specified device is not open or is not recognized by MCI." },
    { MCIERR_MISSING_COMMAND_STRING, "No command was specified." },
    { MCIERR_BAD_INTEGER, "The specified integer is invalid for this command." },
    { MCIERR_MISSING_PARAMETER, "The specified command requires a parameter." },
    { MCIERR_FILE_NOT_FOUND, "The specified file cannot be found." },
    { MCIERR_EXTENSION_NOT_FOUND, "The file extension is not associated with an MCI device." },
    { MCIERR_OUTOFRANGE, "The specified parameter value is out of range." },
    { MCIERR_DUPLICATE_ALIAS, "The specified alias is already used by an open device." },
};

static double alias_position(const alias *a)
{
    return a->mode == PLAYING ? a->position + (now_seconds() - a->since) : a->position;
}

static alias *find_alias(const char *name)
{
    for (alias *a = aliases; a; a = a->next)
        if (strcasecmp(a->name, name) == 0) return a;
    return NULL;
}

/* Splits into words; a double-quoted word keeps its spaces. */
static int tokenize(char *s, char **words, int max)
{
    int n = 0;
    while (*s && n < max) {
        while (isspace((unsigned char)*s)) s++;
        if (!*s) break;
        if (*s == '"') {
            words[n++] = ++s;
            while (*s && *s != '"') s++;
        } else {
            words[n++] = s;
            while (*s && !isspace((unsigned char)*s)) s++;
        }
        if (*s) *s++ = 0;
    }
    return n;
}

static int parse_int(const char *s, long *out)
{
    char *end;
    if (!s) return MCIERR_MISSING_PARAMETER;
    *out = strtol(s, &end, 10);
    return *s && !*end ? 0 : MCIERR_BAD_INTEGER;
}

static int mci_run(char *command, char *ret, size_t retlen)
{
    char *w[32];
    int n = tokenize(command, w, 32);
    if (n == 0) return MCIERR_MISSING_COMMAND_STRING;
    const char *verb = w[0];
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    if (!strcasecmp(verb, "open")) {
        const char *type = NULL, *name = w[1];
        for (int i = 2; i < n; i++) {
            if (!strcasecmp(w[i], "type") && i + 1 < n) type = w[++i];
            else if (!strcasecmp(w[i], "alias") && i + 1 < n) name = w[++i];
            else if (strcasecmp(w[i], "shareable") && strcasecmp(w[i], "wait")) return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        struct stat st;
        if (stat(w[1], &st) != 0 || !S_ISREG(st.st_mode)) return MCIERR_FILE_NOT_FOUND;
        if (type && strcasecmp(type, "mpegvideo") && strcasecmp(type, "waveaudio")) return MCIERR_INVALID_DEVICE_NAME;
        if (!type) {
            const char *dot = strrchr(w[1], '.');
            if (!dot || (strcasecmp(dot, ".mp3") && strcasecmp(dot, ".wav"))) return MCIERR_EXTENSION_NOT_FOUND;
            type = strcasecmp(dot, ".wav") ? "mpegvideo" : "waveaudio";
        }
        if (find_alias(name)) return MCIERR_DUPLICATE_ALIAS;
        alias *a = calloc(1, sizeof *a);
        snprintf(a->name, sizeof a->name, "%s", name);
        snprintf(a->path, sizeof a->path, "%s", w[1]);
        snprintf(a->type, sizeof a->type, "%s", type);
        a->volume = 1000;
        a->next = aliases;
        aliases = a;
        return 0;
    }
    alias *a = find_alias(w[1]);
    if (!a) return MCIERR_INVALID_DEVICE_NAME;
    if (!strcasecmp(verb, "close")) {
        for (alias **p = &aliases; *p; p = &(*p)->next)
            if (*p == a) { *p = a->next; break; }
        free(a);
        return 0;
    }
    if (!strcasecmp(verb, "play")) {
        long from = -1;
        int repeat = 0;
        for (int i = 2; i < n; i++) {
            if (!strcasecmp(w[i], "from")) { int e = parse_int(i + 1 < n ? w[++i] : NULL, &from); if (e) return e; if (from < 0) return MCIERR_OUTOFRANGE; }
            else if (!strcasecmp(w[i], "repeat")) repeat = 1;
            else return MCIERR_UNRECOGNIZED_KEYWORD;
        }
        a->position = from >= 0 ? from / 1000.0 : alias_position(a);
        a->since = now_seconds();
        a->repeat = repeat;
        a->mode = PLAYING;
        return 0;
    }
    if (!strcasecmp(verb, "pause") || !strcasecmp(verb, "stop")) {
        if (n > 2) return MCIERR_UNRECOGNIZED_KEYWORD;
        a->position = alias_position(a);
        if (a->mode == PLAYING || !strcasecmp(verb, "stop")) a->mode = !strcasecmp(verb, "stop") ? STOPPED : PAUSED;
        return 0;
    }
    if (!strcasecmp(verb, "resume")) {
        if (n > 2) return MCIERR_UNRECOGNIZED_KEYWORD;
        if (a->mode == PAUSED) { a->mode = PLAYING; a->since = now_seconds(); }
        return 0;
    }
    if (!strcasecmp(verb, "setaudio")) {
        long v;
        if (n != 5 || strcasecmp(w[2], "volume") || strcasecmp(w[3], "to")) return n < 5 ? MCIERR_MISSING_PARAMETER : MCIERR_UNRECOGNIZED_KEYWORD;
        int e = parse_int(w[4], &v);
        if (e) return e;
        if (v < 0 || v > 1000) return MCIERR_OUTOFRANGE;
        a->volume = (int)v;
        return 0;
    }
    if (!strcasecmp(verb, "status")) {
        if (n != 3) return n < 3 ? MCIERR_MISSING_PARAMETER : MCIERR_UNRECOGNIZED_KEYWORD;
        if (!strcasecmp(w[2], "mode")) snprintf(ret, retlen, "%s", mode_names[a->mode]);
        else if (!strcasecmp(w[2], "position")) snprintf(ret, retlen, "%ld", (long)(alias_position(a) * 1000.0));
        else if (!strcasecmp(w[2], "volume")) snprintf(ret, retlen, "%d", a->volume);
        else return MCIERR_UNRECOGNIZED_KEYWORD;
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}

/* UTF-16 (what .NET passes for CharSet.Unicode) to UTF-8 and back. */
static void utf16_to_utf8(const uint16_t *s, char *out, size_t max)
{
    size_t o = 0;
    for (; s && *s && o + 4 < max; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static void ascii_to_utf16(const char *s, uint16_t *out, int len)
{
    if (!out || len <= 0) return;
    int i = 0;
    for (; s[i] && i < len - 1; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}

int mciSendStringW(const uint16_t *command, uint16_t *returnString, int returnLength, void *callback)
{
    (void)callback;
    char cmd[4096], copy[4096], ret[128] = "";
    utf16_to_utf8(command, cmd, sizeof cmd);
    memcpy(copy, cmd, sizeof cmd);
    pthread_mutex_lock(&mci_lock);
    int error = mci_run(copy, ret, sizeof ret);
    pthread_mutex_unlock(&mci_lock);
    if (!error) ascii_to_utf16(ret, returnString, returnLength);
    hal_log("mci '%s' -> %d%s%s", cmd, error, *ret ? " " : "", ret);
    return error;
}
int mciSendString(const uint16_t *c, uint16_t *r, int l, void *cb) { return mciSendStringW(c, r, l, cb); }

int mciGetErrorStringW(int error, uint16_t *text, int length)
{
    for (size_t i = 0; i < sizeof mci_errors / sizeof *mci_errors; i++)
        if (mci_errors[i].code == error) { ascii_to_utf16(mci_errors[i].text, text, length); return 1; }
    ascii_to_utf16("Unknown MCI error.", text, length);
    return 0;
}
int mciGetErrorString(int e, uint16_t *t, int l) { return mciGetErrorStringW(e, t, l); }
