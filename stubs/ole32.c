/* Stands in for Windows' ole32.dll (CoCreateInstance, CoTaskMemFree, PropVariantClear) and the
 * Core Audio objects it activates -- MMDevice API (IMMDeviceEnumerator, IMMDevice, IPropertyStore)
 * and WASAPI shared-mode capture (IAudioClient/IAudioClient2, IAudioCaptureClient) -- over
 * PulseAudio, for running the program on Linux. The objects have real COM vtables, so Mono's COM
 * interop calls them as .NET does on Windows; slots the program never calls return E_NOTIMPL.
 * Render endpoint = PulseAudio default sink (loopback = its monitor), capture = default source. */
#include <pulse/pulseaudio.h>
#include <pulse/simple.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK                          0
#define S_FALSE                       1
#define E_NOTIMPL                     ((HRESULT)0x80004001)
#define E_NOINTERFACE                 ((HRESULT)0x80004002)
#define E_POINTER                     ((HRESULT)0x80004003)
#define E_INVALIDARG                  ((HRESULT)0x80070057)
#define E_OUTOFMEMORY                 ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG           ((HRESULT)0x80040154)
#define CLASS_E_NOAGGREGATION         ((HRESULT)0x80040110)
#define AUDCLNT_E_NOT_INITIALIZED     ((HRESULT)0x88890001)
#define AUDCLNT_E_ALREADY_INITIALIZED ((HRESULT)0x88890002)
#define AUDCLNT_E_WRONG_ENDPOINT_TYPE ((HRESULT)0x88890003)
#define AUDCLNT_E_DEVICE_INVALIDATED  ((HRESULT)0x88890004)
#define AUDCLNT_E_NOT_STOPPED         ((HRESULT)0x88890005)
#define AUDCLNT_E_OUT_OF_ORDER        ((HRESULT)0x88890007)
#define AUDCLNT_E_UNSUPPORTED_FORMAT  ((HRESULT)0x88890008)
#define AUDCLNT_E_INVALID_SIZE        ((HRESULT)0x88890009)
#define AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED ((HRESULT)0x8889000E)
#define AUDCLNT_E_SERVICE_NOT_RUNNING ((HRESULT)0x88890010)
#define AUDCLNT_S_BUFFER_EMPTY        ((HRESULT)0x08890001)

#define AUDCLNT_STREAMFLAGS_LOOPBACK   0x00020000
#define AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY 0x1
#define AUDCLNT_BUFFERFLAGS_SILENT     0x2
#define AUDCLNT_STREAMOPTIONS_RAW      0x1
#define VT_EMPTY  0
#define VT_UI4    19
#define VT_LPWSTR 31

static const GUID IID_IUnknown            = {0x00000000, 0x0000, 0x0000, {0xC0,0x00,0x00,0x00,0x00,0x00,0x00,0x46}};
static const GUID CLSID_MMDeviceEnumerator = {0xBCDE0395, 0xE52F, 0x467C, {0x8E,0x3D,0xC4,0x57,0x92,0x91,0x69,0x2E}};
static const GUID IID_IMMDeviceEnumerator = {0xA95664D2, 0x9614, 0x4F35, {0xA7,0x46,0xDE,0x8D,0xB6,0x36,0x17,0xE6}};
static const GUID IID_IMMDevice           = {0xD666063F, 0x1587, 0x4E43, {0x81,0xF1,0xB9,0x48,0xE8,0x07,0x36,0x3F}};
static const GUID IID_IPropertyStore      = {0x886D8EEB, 0x8CF2, 0x4446, {0x8D,0x02,0xCD,0xBA,0x1D,0xBD,0xCF,0x99}};
static const GUID IID_IAudioClient        = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1,0x78,0xC2,0xF5,0x68,0xA7,0x03,0xB2}};
static const GUID IID_IAudioClient2       = {0x726778CD, 0xF60A, 0x4EDA, {0x82,0xDE,0xE4,0x76,0x10,0xCD,0x78,0xAA}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4,0xDE,0x18,0x5C,0x39,0x5C,0xD3,0x17}};
static const GUID PKEY_FormFactor_fmtid   = {0x1DA5D803, 0xD492, 0x4EDD, {0x8C,0x23,0xE0,0xC0,0xFF,0xEE,0x7F,0x0E}};  /* pid 0 */
static const GUID PKEY_FriendlyName_fmtid = {0xA45C254E, 0xDF1C, 0x4EFD, {0x80,0x20,0x67,0xD1,0x46,0xA8,0x50,0xE0}};  /* pid 14 */
static const GUID KSDATAFORMAT_SUBTYPE_PCM        = {0x00000001, 0x0000, 0x0010, {0x80,0x00,0x00,0xAA,0x00,0x38,0x9B,0x71}};
static const GUID KSDATAFORMAT_SUBTYPE_IEEE_FLOAT = {0x00000003, 0x0000, 0x0010, {0x80,0x00,0x00,0xAA,0x00,0x38,0x9B,0x71}};

#pragma pack(push, 1)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
typedef struct {
    WAVEFORMATEX Format;
    uint16_t wValidBitsPerSample;
    uint32_t dwChannelMask;
    GUID SubFormat;
} WAVEFORMATEXTENSIBLE;
#pragma pack(pop)

typedef struct { GUID fmtid; uint32_t pid; } PROPERTYKEY;
typedef struct { uint16_t vt, r1, r2, r3; union { uint32_t ulVal; uint16_t *pwszVal; void *p[2]; }; } PROPVARIANT;
typedef struct { uint32_t cbSize; int32_t bIsOffload; int32_t eCategory; int32_t Options; } AudioClientProperties;

static int same(const GUID *a, const GUID *b) { return a && memcmp(a, b, sizeof(GUID)) == 0; }

/* ---- common object header: vtable pointer + reference count ---- */

typedef struct Obj Obj;
struct Obj {
    void **vtbl;
    volatile int refs;
    const GUID *iids[3];           /* interfaces QueryInterface answers besides IUnknown */
    void (*destroy)(Obj *);
};

static HRESULT Obj_QueryInterface(Obj *o, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!iid) return E_INVALIDARG;
    int ok = same(iid, &IID_IUnknown);
    for (int i = 0; i < 3 && !ok; i++) ok = same(iid, o->iids[i]);
    if (!ok) return E_NOINTERFACE;
    __sync_add_and_fetch(&o->refs, 1);
    *out = o;
    return S_OK;
}
static uint32_t Obj_AddRef(Obj *o) { return (uint32_t)__sync_add_and_fetch(&o->refs, 1); }
static uint32_t Obj_Release(Obj *o) {
    int r = __sync_sub_and_fetch(&o->refs, 1);
    if (r == 0) { if (o->destroy) o->destroy(o); free(o); }
    return (uint32_t)r;
}
static HRESULT NotImpl(void) { return E_NOTIMPL; }

static void *obj_new(size_t size, void **vtbl, const GUID *a, const GUID *b, const GUID *c, void (*destroy)(Obj *)) {
    Obj *o = calloc(1, size);
    if (!o) return NULL;
    o->vtbl = vtbl; o->refs = 1;
    o->iids[0] = a; o->iids[1] = b; o->iids[2] = c;
    o->destroy = destroy;
    return o;
}

/* ---- PulseAudio look-up: default sink/source and its properties (never autospawns) ---- */

typedef struct {
    int flow;                      /* 0 render, 1 capture */
    int pending, failed;
    char device[256], desc[256], ff[64];
} PaQuery;

static void copy(char *dst, size_t n, const char *src) {
    if (!src) src = "";
    strncpy(dst, src, n - 1);
    dst[n - 1] = 0;
}
static void got_info(PaQuery *q, pa_proplist *p, const char *description, int eol) {
    if (p) {
        const char *d = pa_proplist_gets(p, "device.description");
        copy(q->desc, sizeof q->desc, d ? d : description);
        copy(q->ff, sizeof q->ff, pa_proplist_gets(p, "device.form_factor"));
    }
    if (eol) q->pending = 0;
}
static void sink_cb(pa_context *c, const pa_sink_info *i, int eol, void *u) {
    (void)c; got_info(u, i ? i->proplist : NULL, i ? i->description : NULL, eol);
}
static void source_cb(pa_context *c, const pa_source_info *i, int eol, void *u) {
    (void)c; got_info(u, i ? i->proplist : NULL, i ? i->description : NULL, eol);
}
static void server_cb(pa_context *c, const pa_server_info *i, void *u) {
    PaQuery *q = u; (void)c;
    if (i) copy(q->device, sizeof q->device, q->flow == 0 ? i->default_sink_name : i->default_source_name);
    q->pending = 0;
}

static double now_s(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* Runs the loop until the step finishes; -1 when the server is gone or does not answer in time. */
static int pa_wait(pa_mainloop *ml, pa_context *c, PaQuery *q, int for_ready, double deadline) {
    for (;;) {
        pa_context_state_t st = pa_context_get_state(c);
        if (!PA_CONTEXT_IS_GOOD(st)) return -1;
        if (for_ready ? st == PA_CONTEXT_READY : !q->pending) return 0;
        if (now_s() > deadline) return -1;
        if (pa_mainloop_prepare(ml, 100000) < 0 || pa_mainloop_poll(ml) < 0 || pa_mainloop_dispatch(ml) < 0)
            return -1;
    }
}

/* 0 when the server answered: q->device is the default sink/source ("" when none), q->desc/q->ff
 * its description and form factor. */
static int pa_query(int flow, PaQuery *q) {
    memset(q, 0, sizeof *q);
    q->flow = flow;
    pa_mainloop *ml = pa_mainloop_new();
    if (!ml) return -1;
    pa_context *c = pa_context_new(pa_mainloop_get_api(ml), "SesGuclendirici");
    int rc = -1;
    double deadline = now_s() + 3.0;
    if (c && pa_context_connect(c, NULL, PA_CONTEXT_NOAUTOSPAWN, NULL) >= 0 &&
        pa_wait(ml, c, q, 1, deadline) == 0) {
        pa_operation *op;
        q->pending = 1;
        op = pa_context_get_server_info(c, server_cb, q);
        if (op) {
            pa_operation_unref(op);
            if (pa_wait(ml, c, q, 0, deadline) == 0) {
                rc = 0;
                if (q->device[0]) {
                    q->pending = 1;
                    op = flow == 0 ? pa_context_get_sink_info_by_name(c, q->device, sink_cb, q)
                                   : pa_context_get_source_info_by_name(c, q->device, source_cb, q);
                    if (op) { pa_operation_unref(op); if (pa_wait(ml, c, q, 0, deadline) < 0) rc = -1; }
                }
            }
        }
    }
    if (c) { pa_context_disconnect(c); pa_context_unref(c); }
    pa_mainloop_free(ml);
    return rc;
}

/* ---- IAudioClient(2) + IAudioCaptureClient ---- */

typedef struct {
    Obj o;
    int flow, raw, inited, started, quit, loopback;
    uint32_t rate, channels, block, period;   /* period: frames per packet (10 ms) */
    pa_sample_format_t sf;
    pa_simple *pa;
    pthread_t thread;
    pthread_mutex_t mu;
    uint8_t *ring, *packet;
    uint32_t cap, head, len;       /* in frames */
    uint32_t inPacket;             /* frames handed out by GetBuffer, not yet released */
    int discont, thread_on;
    uint64_t position;
} Client;

typedef struct { Obj o; Client *client; } CaptureClient;

static void *capture_thread(void *arg) {
    Client *c = arg;
    size_t chunk = (size_t)c->period * c->block;
    uint8_t *buf = malloc(chunk);
    int err;
    while (buf && !c->quit) {
        if (pa_simple_read(c->pa, buf, chunk, &err) < 0) break;
        pthread_mutex_lock(&c->mu);
        if (c->started) {
            for (uint32_t f = 0; f < c->period; f++) {
                if (c->len == c->cap) {             /* nobody read in time: drop the oldest frame */
                    c->head = (c->head + 1) % c->cap; c->len--; c->discont = 1;
                }
                memcpy(c->ring + (size_t)((c->head + c->len) % c->cap) * c->block, buf + (size_t)f * c->block, c->block);
                c->len++;
            }
        }
        pthread_mutex_unlock(&c->mu);
    }
    free(buf);
    return NULL;
}

static void Client_destroy(Obj *o) {
    Client *c = (Client *)o;
    if (c->thread_on) { c->quit = 1; pthread_join(c->thread, NULL); }
    if (c->pa) pa_simple_free(c->pa);
    pthread_mutex_destroy(&c->mu);
    free(c->ring); free(c->packet);
}

static HRESULT Client_Initialize(Client *c, int32_t mode, uint32_t flags, int64_t duration, int64_t periodicity,
                                 const WAVEFORMATEX *wf, const GUID *session) {
    (void)periodicity; (void)session;
    if (c->inited) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (!wf) return E_POINTER;
    if (mode != 0) return AUDCLNT_E_EXCLUSIVE_MODE_NOT_ALLOWED;
    c->loopback = (flags & AUDCLNT_STREAMFLAGS_LOOPBACK) != 0;
    if (c->loopback && c->flow != 0) return AUDCLNT_E_WRONG_ENDPOINT_TYPE;

    /* the format: float32 or 16-bit PCM, plain or WAVEFORMATEXTENSIBLE */
    int isfloat = wf->wFormatTag == 3, ispcm = wf->wFormatTag == 1;
    if (wf->wFormatTag == 0xFFFE && wf->cbSize >= 22) {
        const WAVEFORMATEXTENSIBLE *x = (const WAVEFORMATEXTENSIBLE *)wf;
        isfloat = same(&x->SubFormat, &KSDATAFORMAT_SUBTYPE_IEEE_FLOAT);
        ispcm = same(&x->SubFormat, &KSDATAFORMAT_SUBTYPE_PCM);
    }
    if (isfloat && wf->wBitsPerSample == 32) c->sf = PA_SAMPLE_FLOAT32LE;
    else if (ispcm && wf->wBitsPerSample == 16) c->sf = PA_SAMPLE_S16LE;
    else return AUDCLNT_E_UNSUPPORTED_FORMAT;
    if (wf->nChannels < 1 || wf->nChannels > 8 || wf->nSamplesPerSec < 8000 || wf->nSamplesPerSec > 192000 ||
        wf->nBlockAlign != wf->nChannels * wf->wBitsPerSample / 8)
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    c->rate = wf->nSamplesPerSec; c->channels = wf->nChannels; c->block = wf->nBlockAlign;
    c->period = c->rate / 100;

    /* is the sound server there, and does it have the endpoint? */
    PaQuery q;
    if (pa_query(c->flow, &q) < 0) return AUDCLNT_E_SERVICE_NOT_RUNNING;
    if (!q.device[0]) return AUDCLNT_E_DEVICE_INVALIDATED;

    pa_sample_spec ss = { c->sf, c->rate, (uint8_t)c->channels };
    pa_buffer_attr attr = { (uint32_t)-1, (uint32_t)-1, (uint32_t)-1, (uint32_t)-1, c->period * c->block };
    int err = 0;
    c->pa = pa_simple_new(NULL, "SesGuclendirici", PA_STREAM_RECORD, c->loopback ? "@DEFAULT_MONITOR@" : NULL,
                          c->loopback ? "loopback" : (c->raw ? "capture (raw)" : "capture"), &ss, NULL, &attr, &err);
    if (!c->pa)
        return err == PA_ERR_CONNECTIONREFUSED || err == PA_ERR_CONNECTIONTERMINATED
               ? AUDCLNT_E_SERVICE_NOT_RUNNING : AUDCLNT_E_DEVICE_INVALIDATED;

    /* buffer as long as asked, at least 100 ms */
    uint64_t frames = duration > 0 ? (uint64_t)duration * c->rate / 10000000u : 0;
    c->cap = frames < c->rate / 10 ? c->rate / 10 : (uint32_t)frames;
    c->ring = malloc((size_t)c->cap * c->block);
    c->packet = malloc((size_t)c->period * c->block);
    if (!c->ring || !c->packet) return E_OUTOFMEMORY;
    if (pthread_create(&c->thread, NULL, capture_thread, c) != 0) return E_OUTOFMEMORY;
    c->thread_on = 1;
    c->inited = 1;
    return S_OK;
}

static HRESULT Client_GetMixFormat(Client *c, WAVEFORMATEX **out) {
    (void)c;
    if (!out) return E_POINTER;
    WAVEFORMATEXTENSIBLE *x = malloc(sizeof *x);   /* freed by CoTaskMemFree */
    if (!x) return E_OUTOFMEMORY;
    x->Format.wFormatTag = 0xFFFE; x->Format.nChannels = 2; x->Format.nSamplesPerSec = 48000;
    x->Format.wBitsPerSample = 32; x->Format.nBlockAlign = 8; x->Format.nAvgBytesPerSec = 48000 * 8;
    x->Format.cbSize = sizeof *x - sizeof x->Format;
    x->wValidBitsPerSample = 32; x->dwChannelMask = 3;   /* front left + right */
    x->SubFormat = KSDATAFORMAT_SUBTYPE_IEEE_FLOAT;
    *out = &x->Format;
    return S_OK;
}

static HRESULT Client_Start(Client *c) {
    if (!c->inited) return AUDCLNT_E_NOT_INITIALIZED;
    if (c->started) return AUDCLNT_E_NOT_STOPPED;
    pthread_mutex_lock(&c->mu); c->started = 1; pthread_mutex_unlock(&c->mu);
    return S_OK;
}
static HRESULT Client_Stop(Client *c) {
    if (!c->inited) return AUDCLNT_E_NOT_INITIALIZED;
    if (!c->started) return S_FALSE;
    pthread_mutex_lock(&c->mu); c->started = 0; pthread_mutex_unlock(&c->mu);
    return S_OK;
}

static void CaptureClient_destroy(Obj *o) { Obj_Release(&((CaptureClient *)o)->client->o); }

static HRESULT Capture_GetBuffer(CaptureClient *cc, uint8_t **data, uint32_t *frames, uint32_t *flags,
                                 uint64_t *devpos, uint64_t *qpc) {
    Client *c = cc->client;
    if (!data || !frames || !flags) return E_POINTER;
    if (c->inPacket) return AUDCLNT_E_OUT_OF_ORDER;
    pthread_mutex_lock(&c->mu);
    uint32_t n = c->len < c->period ? c->len : c->period;
    for (uint32_t f = 0; f < n; f++)
        memcpy(c->packet + (size_t)f * c->block, c->ring + (size_t)((c->head + f) % c->cap) * c->block, c->block);
    *flags = c->discont ? AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY : 0;
    c->discont = 0;
    pthread_mutex_unlock(&c->mu);
    *frames = n;
    *data = n ? c->packet : NULL;
    if (devpos) *devpos = c->position;
    if (qpc) { struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts); *qpc = ts.tv_sec * 10000000ull + ts.tv_nsec / 100; }
    if (!n) return AUDCLNT_S_BUFFER_EMPTY;
    size_t bytes = (size_t)n * c->block, z = 0;
    while (z < bytes && c->packet[z] == 0) z++;
    if (z == bytes) *flags |= AUDCLNT_BUFFERFLAGS_SILENT;
    c->inPacket = n;
    return S_OK;
}

static HRESULT Capture_ReleaseBuffer(CaptureClient *cc, uint32_t n) {
    Client *c = cc->client;
    if (n == 0) { c->inPacket = 0; return S_OK; }     /* the same packet comes again */
    if (!c->inPacket) return AUDCLNT_E_OUT_OF_ORDER;
    if (n != c->inPacket) return AUDCLNT_E_INVALID_SIZE;
    pthread_mutex_lock(&c->mu);
    if (n > c->len) n = c->len;                        /* the thread dropped frames meanwhile */
    c->head = (c->head + n) % c->cap; c->len -= n;
    pthread_mutex_unlock(&c->mu);
    c->position += n;
    c->inPacket = 0;
    return S_OK;
}

static HRESULT Capture_GetNextPacketSize(CaptureClient *cc, uint32_t *n) {
    Client *c = cc->client;
    if (!n) return E_POINTER;
    pthread_mutex_lock(&c->mu);
    *n = c->len < c->period ? c->len : c->period;
    pthread_mutex_unlock(&c->mu);
    return S_OK;
}

static void *capture_vtbl[] = {
    Obj_QueryInterface, Obj_AddRef, Obj_Release,
    Capture_GetBuffer, Capture_ReleaseBuffer, Capture_GetNextPacketSize,
};

static HRESULT Client_GetService(Client *c, const GUID *iid, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (!c->inited) return AUDCLNT_E_NOT_INITIALIZED;
    if (!same(iid, &IID_IAudioCaptureClient)) return E_NOINTERFACE;
    CaptureClient *cc = obj_new(sizeof *cc, capture_vtbl, &IID_IAudioCaptureClient, NULL, NULL, CaptureClient_destroy);
    if (!cc) return E_OUTOFMEMORY;
    Obj_AddRef(&c->o);
    cc->client = c;
    *out = cc;
    return S_OK;
}

static HRESULT Client_SetClientProperties(Client *c, const AudioClientProperties *p) {
    if (!p) return E_POINTER;
    if (c->inited) return AUDCLNT_E_ALREADY_INITIALIZED;
    if (p->cbSize < 12) return E_INVALIDARG;
    /* PulseAudio sources carry no processing of their own, so the raw stream is granted. */
    c->raw = p->cbSize >= 16 && (p->Options & AUDCLNT_STREAMOPTIONS_RAW) != 0;
    return S_OK;
}

static void *client_vtbl[] = {
    Obj_QueryInterface, Obj_AddRef, Obj_Release,
    Client_Initialize, NotImpl /*GetBufferSize*/, NotImpl /*GetStreamLatency*/, NotImpl /*GetCurrentPadding*/,
    NotImpl /*IsFormatSupported*/, Client_GetMixFormat, NotImpl /*GetDevicePeriod*/, Client_Start, Client_Stop,
    NotImpl /*Reset*/, NotImpl /*SetEventHandle*/, Client_GetService,
    NotImpl /*IsOffloadCapable*/, Client_SetClientProperties, NotImpl /*GetBufferSizeLimits*/,
};

/* ---- IPropertyStore ---- */

typedef struct { Obj o; int flow; } Store;

static HRESULT Store_GetValue(Store *s, const PROPERTYKEY *key, PROPVARIANT *pv) {
    if (!key || !pv) return E_POINTER;
    memset(pv, 0, sizeof *pv);                        /* VT_EMPTY: unknown key or no server */
    int ff = same(&key->fmtid, &PKEY_FormFactor_fmtid) && key->pid == 0;
    int name = same(&key->fmtid, &PKEY_FriendlyName_fmtid) && key->pid == 14;
    PaQuery q;
    if ((!ff && !name) || pa_query(s->flow, &q) < 0 || !q.device[0]) return S_OK;
    if (ff) {
        /* EndpointFormFactor: Speakers 1, Headphones 3, Microphone 4, Headset 5, Handset 6 */
        uint32_t v = s->flow == 0 ? 1 : 4;
        if (!strcmp(q.ff, "headphone")) v = 3;
        else if (!strcmp(q.ff, "headset")) v = 5;
        else if (!strcmp(q.ff, "handset")) v = 6;
        else if (!strcmp(q.ff, "speaker")) v = 1;
        else if (!strcmp(q.ff, "microphone") || !strcmp(q.ff, "webcam")) v = 4;
        pv->vt = VT_UI4; pv->ulVal = v;
        return S_OK;
    }
    if (!q.desc[0]) return S_OK;
    /* UTF-8 -> UTF-16 (LPWSTR), freed by PropVariantClear */
    size_t n = strlen(q.desc);
    uint16_t *w = malloc((n + 1) * sizeof *w), *o = w;
    if (!w) return E_OUTOFMEMORY;
    for (const unsigned char *p = (const unsigned char *)q.desc; *p;) {
        uint32_t cp; int extra;
        if (*p < 0x80) { cp = *p; extra = 0; }
        else if ((*p & 0xE0) == 0xC0) { cp = *p & 0x1F; extra = 1; }
        else if ((*p & 0xF0) == 0xE0) { cp = *p & 0x0F; extra = 2; }
        else { cp = *p & 0x07; extra = 3; }
        p++;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) cp = (cp << 6) | (*p++ & 0x3F);
        if (cp >= 0x10000) { cp -= 0x10000; *o++ = 0xD800 | (cp >> 10); *o++ = 0xDC00 | (cp & 0x3FF); }
        else *o++ = (uint16_t)cp;
    }
    *o = 0;
    pv->vt = VT_LPWSTR; pv->pwszVal = w;
    return S_OK;
}

static void *store_vtbl[] = {
    Obj_QueryInterface, Obj_AddRef, Obj_Release,
    NotImpl /*GetCount*/, NotImpl /*GetAt*/, Store_GetValue, NotImpl /*SetValue*/, NotImpl /*Commit*/,
};

/* ---- IMMDevice ---- */

typedef struct { Obj o; int flow; } Device;

static HRESULT Device_Activate(Device *d, const GUID *iid, uint32_t ctx, void *params, void **out) {
    (void)ctx; (void)params;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(iid, &IID_IAudioClient) && !same(iid, &IID_IAudioClient2) && !same(iid, &IID_IUnknown))
        return E_NOINTERFACE;
    Client *c = obj_new(sizeof *c, client_vtbl, &IID_IAudioClient, &IID_IAudioClient2, NULL, Client_destroy);
    if (!c) return E_OUTOFMEMORY;
    c->flow = d->flow;
    pthread_mutex_init(&c->mu, NULL);
    *out = c;
    return S_OK;
}

static HRESULT Device_OpenPropertyStore(Device *d, uint32_t access, void **out) {
    (void)access;
    if (!out) return E_POINTER;
    Store *s = obj_new(sizeof *s, store_vtbl, &IID_IPropertyStore, NULL, NULL, NULL);
    if (!s) return E_OUTOFMEMORY;
    s->flow = d->flow;
    *out = s;
    return S_OK;
}

static void *device_vtbl[] = {
    Obj_QueryInterface, Obj_AddRef, Obj_Release,
    Device_Activate, Device_OpenPropertyStore, NotImpl /*GetId*/, NotImpl /*GetState*/,
};

/* ---- IMMDeviceEnumerator ---- */

static HRESULT Enum_GetDefaultAudioEndpoint(Obj *e, int32_t flow, int32_t role, void **out) {
    (void)e;
    if (!out) return E_POINTER;
    *out = NULL;
    if ((flow != 0 && flow != 1) || role < 0 || role > 2) return E_INVALIDARG;
    /* the device object is made without asking the server; its methods ask when they need it */
    Device *d = obj_new(sizeof *d, device_vtbl, &IID_IMMDevice, NULL, NULL, NULL);
    if (!d) return E_OUTOFMEMORY;
    d->flow = flow;
    *out = d;
    return S_OK;
}

static void *enum_vtbl[] = {
    Obj_QueryInterface, Obj_AddRef, Obj_Release,
    NotImpl /*EnumAudioEndpoints*/, Enum_GetDefaultAudioEndpoint, NotImpl /*GetDevice*/,
    NotImpl /*RegisterEndpointNotificationCallback*/, NotImpl /*UnregisterEndpointNotificationCallback*/,
};

/* ---- ole32 exports ---- */

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *iid, void **out) {
    (void)ctx;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!same(clsid, &CLSID_MMDeviceEnumerator)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Obj *e = obj_new(sizeof *e, enum_vtbl, &IID_IMMDeviceEnumerator, NULL, NULL, NULL);
    if (!e) return E_OUTOFMEMORY;
    HRESULT hr = Obj_QueryInterface(e, iid, out);
    Obj_Release(e);
    return hr;
}

void CoTaskMemFree(void *p) { free(p); }

HRESULT PropVariantClear(PROPVARIANT *pv) {
    if (!pv) return E_POINTER;
    if (pv->vt == VT_LPWSTR) free(pv->pwszVal);
    else if (pv->vt != VT_EMPTY && pv->vt != VT_UI4) return E_INVALIDARG;   /* nothing else is handed out */
    memset(pv, 0, sizeof *pv);
    return S_OK;
}
