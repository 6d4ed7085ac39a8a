/* Stand-in for the waveform-audio output part of winmm.dll (the Windows sound output that NAudio
 * 1.10.0's WaveOut and WaveOutEvent call): waveOutGetNumDevs, waveOutGetDevCaps, waveOutOpen,
 * waveOutPrepareHeader, waveOutWrite, waveOutUnprepareHeader, waveOutReset, waveOutPause,
 * waveOutRestart, waveOutGetPosition, waveOutSetVolume, waveOutGetVolume and waveOutClose.
 *
 * There is one output device (number 0, also reached as WAVE_MAPPER). It "plays" the buffers
 * written to it at the real-time pace of their format, writes what it plays (scaled by the device
 * volume) to a WAV file, and hands each buffer back when it has been played (WHDR_DONE, WOM_DONE).
 * The file is named by the environment variable WINMM_WAVE_FILE (default: winmm-out.wav in $TMPDIR
 * or /tmp). Each waveOutOpen starts that file anew; if the variable names a directory, each open
 * writes its own file there, waveout-<pid>-<n>.wav. The WAV header is kept up to date after every
 * write, so the file can be read while it plays.
 *
 * Callbacks: CALLBACK_FUNCTION (NAudio's WaveCallbackInfo.FunctionCallback, which `new WaveOut()`
 * takes on a thread without a SynchronizationContext) is called from the player thread.
 * CALLBACK_WINDOW (which `new WaveOut()` takes on a WinForms thread: NAudio's hidden WaveWindow)
 * and CALLBACK_EVENT (WaveOutEvent) are Mono objects here, so the message is posted through
 * Mono's System.Windows.Forms.XplatUI.PostMessage and the event set through
 * System.Threading.NativeEventCalls.SetEvent_internal, reached with the Mono runtime's embedding
 * API of the process this library is loaded into. WOM_OPEN and WOM_CLOSE go to function callbacks
 * only (NAudio heeds only WOM_DONE; its window and event may be gone by the time of WOM_CLOSE).
 * Built by build.sh into build/native/libwinmm.so; NAudio reaches it through the dllmap of
 * build/NAudio.dll.config (winmm.dll). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_NOTENABLED 3
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WAVE_FORMAT_QUERY 0x1
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_NULL 0x00000
#define CALLBACK_WINDOW 0x10000
#define CALLBACK_FUNCTION 0x30000
#define CALLBACK_EVENT 0x50000
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define WOM_OPEN 0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE 0x3BD
#define TIME_MS 0x1
#define TIME_SAMPLES 0x2
#define TIME_BYTES 0x4

#pragma pack(push, 2)
typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec;
                 uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr { uint8_t *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser;
                         uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; uintptr_t reserved; } WAVEHDR;

typedef struct { uint32_t wType; uint32_t value; uint8_t rest[4]; } MMTIME;

typedef struct entry { WAVEHDR *hdr; uint8_t *data; uint32_t len, off; struct entry *next; } entry;

typedef struct {
	pthread_mutex_t mu;
	pthread_cond_t cv;
	pthread_t thread;
	int quit, paused, clock_valid, in_callback;
	unsigned gen;               /* changes on pause, restart, reset and close */
	struct timespec next;       /* when the data played so far ends */
	entry *head, *tail;
	uint32_t kind;              /* CALLBACK_* */
	uintptr_t callback, instance;
	WAVEFORMATEX fmt;
	uint32_t slice;             /* bytes played per step: 20 ms, whole blocks */
	uint32_t volume;            /* low word left, high word right */
	uint64_t played;            /* bytes since open or reset */
	FILE *file;
	uint32_t data_bytes;
	long fmt_end;               /* offset of the data chunk's size field - 4 */
	void *domain;               /* the Mono application domain that opened the device */
} WAVEOUT;

static const char device_name[] = "WAV file (winmm stand-in)";

/* ---- calls into the Mono runtime for window and event callbacks (from threads attached to it) ---- */

static void mono_static_call(void **cache, const char *image, const char *ns, const char *cls,
                             const char *name, int nargs, void **args)
{
	void *(*loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
	void *(*klass)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	if (!loaded || !klass || !method || !invoke) return;
	if (!*cache) {
		void *img = loaded(image), *k = img ? klass(img, ns, cls) : NULL;
		*cache = k ? method(k, name, nargs) : NULL;
	}
	void *exc = NULL;
	if (*cache) invoke(*cache, NULL, args, &exc);
}

/* A thread joined to Mono runs in its "GC unsafe" mode, where a collection waits for the thread to
 * reach a safe point; blocked in this library it never does. So the player thread stays in the
 * "GC safe" mode (as managed code is while it calls native code) except while it calls into Mono. */
static __thread void *gc_safe_cookie;

static void gc_safe(int enter)
{
	void *stackdata;
	void *(*to_safe)(void **) = dlsym(RTLD_DEFAULT, "mono_threads_enter_gc_safe_region_unbalanced");
	void (*to_unsafe)(void *, void **) = dlsym(RTLD_DEFAULT, "mono_threads_exit_gc_safe_region_unbalanced");
	if (enter && to_safe) gc_safe_cookie = to_safe(&stackdata);
	else if (!enter && to_unsafe && gc_safe_cookie) { to_unsafe(gc_safe_cookie, &stackdata); gc_safe_cookie = NULL; }
}

/* Joins the player thread to the Mono runtime (when this library is loaded into one) as a background
 * thread: the callbacks run on it, and a device left open must not keep the process from ending. It
 * joins the application domain that opened the device, whose window classes the callbacks reach. */
static void attach_to_mono(void *domain)
{
	void *(*root)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
	void *(*attach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_attach");
	void *(*klass)(void *) = dlsym(RTLD_DEFAULT, "mono_object_get_class");
	void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	if (!root || !attach || !klass || !method || !invoke || !root()) return;
	void *thread = attach(domain ? domain : root()), *set_background = method(klass(thread), "set_IsBackground", 1), *exc = NULL;
	uint8_t yes = 1;
	void *args[] = { &yes };
	if (set_background) invoke(set_background, thread, args, &exc);
	gc_safe(1);
}

/* While Mono ends (finalizers of players never disposed), nothing calls back into it and the
 * player thread, which Mono may have stopped already, is not waited for. */
static int mono_ending(void)
{
	int (*ending)(void) = dlsym(RTLD_DEFAULT, "mono_runtime_is_shutting_down");
	return ending && ending();
}

static void detach_from_mono(void)
{
	void *(*domain)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
	void *(*current)(void) = dlsym(RTLD_DEFAULT, "mono_thread_current");
	void (*detach)(void *) = dlsym(RTLD_DEFAULT, "mono_thread_detach");
	gc_safe(0);
	if (domain && current && detach && domain()) detach(current());
}

static void notify(WAVEOUT *w, uint32_t msg, WAVEHDR *h)
{
	static void *post_message, *set_event;
	int safe = gc_safe_cookie != NULL;
	if (safe && w->kind != CALLBACK_FUNCTION) gc_safe(0);
	if (w->kind == CALLBACK_FUNCTION) {
		((void (*)(void *, uint32_t, uintptr_t, uintptr_t, uintptr_t))w->callback)(w, msg, w->instance, (uintptr_t)h, 0);
	} else if (w->kind == CALLBACK_WINDOW) {
		void *hwnd = (void *)w->callback, *wparam = w, *lparam = h;
		int32_t m = (int32_t)msg;
		void *args[] = { &hwnd, &m, &wparam, &lparam };
		mono_static_call(&post_message, "System.Windows.Forms", "System.Windows.Forms", "XplatUI", "PostMessage", 4, args);
	} else if (w->kind == CALLBACK_EVENT) {
		void *event = (void *)w->callback;
		void *args[] = { &event };
		mono_static_call(&set_event, "mscorlib", "System.Threading", "NativeEventCalls", "SetEvent_internal", 1, args);
	}
	if (safe && w->kind != CALLBACK_FUNCTION) gc_safe(1);
}

/* ---- the WAV file ---- */

static void put32(FILE *f, uint32_t v) { uint8_t b[4] = { v, v >> 8, v >> 16, v >> 24 }; fwrite(b, 1, 4, f); }

static FILE *open_wav(const WAVEFORMATEX *fmt, long *fmt_end)
{
	static unsigned seq;
	char path[4096];
	const char *env = getenv("WINMM_WAVE_FILE"), *tmp = getenv("TMPDIR");
	struct stat st;
	if (env && *env && stat(env, &st) == 0 && S_ISDIR(st.st_mode))
		snprintf(path, sizeof path, "%s/waveout-%d-%u.wav", env, (int)getpid(), __atomic_add_fetch(&seq, 1, __ATOMIC_SEQ_CST));
	else if (env && *env)
		snprintf(path, sizeof path, "%s", env);
	else
		snprintf(path, sizeof path, "%s/winmm-out.wav", tmp && *tmp ? tmp : "/tmp");
	FILE *f = fopen(path, "wb");
	if (!f) return NULL;
	uint32_t fmt_len = fmt->wFormatTag == 1 ? 16 : 18 + fmt->cbSize;
	fwrite("RIFF", 1, 4, f); put32(f, 4 + 8 + fmt_len + 8);
	fwrite("WAVEfmt ", 1, 8, f); put32(f, fmt_len);
	fwrite(fmt, 1, fmt_len < 18 ? fmt_len : 18, f);
	if (fmt_len > 18) fwrite((const uint8_t *)fmt + 18, 1, fmt_len - 18, f);
	fwrite("data", 1, 4, f);
	*fmt_end = ftell(f);
	put32(f, 0);
	fflush(f);
	return f;
}

/* Writes played data, scaled by the device volume (16-bit PCM and 32-bit float), and brings the
 * RIFF and data sizes up to date. */
static void write_played(WAVEOUT *w, const uint8_t *p, uint32_t n)
{
	if (!w->file) return;
	uint8_t *buf = malloc(n);
	if (!buf) return;
	memcpy(buf, p, n);
	uint32_t ch = w->fmt.nChannels ? w->fmt.nChannels : 1;
	float left = (w->volume & 0xFFFF) / 65535.0f, right = (w->volume >> 16) / 65535.0f;
	if (w->volume != 0xFFFFFFFF && w->fmt.wFormatTag == 1 && w->fmt.wBitsPerSample == 16) {
		int16_t *s = (int16_t *)buf;
		for (uint32_t i = 0; i < n / 2; i++) s[i] = (int16_t)(s[i] * (ch > 1 && i % ch == 1 ? right : left));
	} else if (w->volume != 0xFFFFFFFF && w->fmt.wFormatTag == 3 && w->fmt.wBitsPerSample == 32) {
		float *s = (float *)buf;
		for (uint32_t i = 0; i < n / 4; i++) s[i] *= ch > 1 && i % ch == 1 ? right : left;
	}
	fwrite(buf, 1, n, w->file);
	free(buf);
	w->data_bytes += n;
	fseek(w->file, 4, SEEK_SET); put32(w->file, (uint32_t)w->fmt_end + 4 + w->data_bytes - 8);
	fseek(w->file, w->fmt_end, SEEK_SET); put32(w->file, w->data_bytes);
	fseek(w->file, 0, SEEK_END);
	fflush(w->file);
}

/* ---- the player ---- */

/* Marks a buffer done and hands it back; called with the lock held, which it lets go meanwhile. */
static void give_back(WAVEOUT *w, entry *e)
{
	e->hdr->dwFlags = (e->hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
	WAVEHDR *h = e->hdr;
	free(e->data);
	free(e);
	w->in_callback++;
	pthread_mutex_unlock(&w->mu);
	notify(w, WOM_DONE, h);
	pthread_mutex_lock(&w->mu);
	w->in_callback--;
	pthread_cond_broadcast(&w->cv);
}

static void add_ns(struct timespec *t, uint64_t ns)
{
	ns += (uint64_t)t->tv_nsec;
	t->tv_sec += ns / 1000000000u;
	t->tv_nsec = ns % 1000000000u;
}

static void *player(void *arg)
{
	WAVEOUT *w = arg;
	attach_to_mono(w->domain);
	pthread_mutex_lock(&w->mu);
	while (!w->quit) {
		if (w->paused || !w->head) {
			w->clock_valid = 0;
			pthread_cond_wait(&w->cv, &w->mu);
			continue;
		}
		if (!w->clock_valid) {
			clock_gettime(CLOCK_MONOTONIC, &w->next);
			w->clock_valid = 1;
		}
		entry *e = w->head;
		uint32_t n = e->len - e->off < w->slice ? e->len - e->off : w->slice;
		struct timespec due = w->next;
		add_ns(&due, (uint64_t)n * 1000000000u / w->fmt.nAvgBytesPerSec);
		unsigned gen = w->gen;
		while (!w->quit && gen == w->gen && pthread_cond_timedwait(&w->cv, &w->mu, &due) != ETIMEDOUT)
			;
		if (w->quit || gen != w->gen)
			continue;
		w->next = due;
		write_played(w, e->data + e->off, n);
		e->off += n;
		w->played += n;
		if (e->off == e->len) {
			w->head = e->next;
			if (!w->head) w->tail = NULL;
			give_back(w, e);
		}
	}
	pthread_mutex_unlock(&w->mu);
	detach_from_mono();
	return NULL;
}

/* ---- the API ---- */

uint32_t waveOutGetNumDevs(void) { return 1; }

static int is_device(uintptr_t id) { return id == 0 || (uint32_t)id == 0xFFFFFFFFu; }

/* WAVEOUTCAPS or WAVEOUTCAPS2, with the device name in 32 one-byte characters (52 or 100 bytes)
 * or in 32 UTF-16 characters (84 or 132 bytes), as the caller's size tells. */
uint32_t waveOutGetDevCaps(uintptr_t uDeviceID, uint8_t *pwoc, uint32_t cbwoc)
{
	if (!is_device(uDeviceID)) return MMSYSERR_BADDEVICEID;
	if (!pwoc) return MMSYSERR_INVALPARAM;
	uint32_t cs = cbwoc == 84 || cbwoc >= 132 ? 2 : 1, size = 20 + 32 * cs;
	if (cbwoc >= size + 48) size += 48;                   /* WAVEOUTCAPS2: three GUIDs, left zero */
	uint8_t caps[132] = { 0 };
	caps[0] = 0xFF; caps[2] = 0xFF;                       /* wMid, wPid: unassigned ids */
	caps[4] = 1;                                          /* vDriverVersion 1.0 (low byte minor) */
	for (size_t i = 0; i < sizeof device_name - 1 && i < 31; i++) caps[8 + i * cs] = (uint8_t)device_name[i];
	uint8_t *p = caps + 8 + 32 * cs;
	p[0] = 0xFF; p[1] = 0xFF; p[2] = 0x0F;                /* dwFormats: every WAVE_FORMAT_* */
	p[4] = 2;                                             /* wChannels */
	p[8] = 0x04 | 0x08 | 0x20;                            /* WAVECAPS_VOLUME | LRVOLUME | SAMPLEACCURATE */
	memcpy(pwoc, caps, cbwoc < size ? cbwoc : size);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(WAVEOUT **phwo, uintptr_t uDeviceID, const WAVEFORMATEX *pwfx, uintptr_t dwCallback,
                     uintptr_t dwInstance, uint32_t fdwOpen)
{
	if (!is_device(uDeviceID)) return MMSYSERR_BADDEVICEID;
	if (!pwfx) return MMSYSERR_INVALPARAM;
	if ((pwfx->wFormatTag != 1 && pwfx->wFormatTag != 3 && pwfx->wFormatTag != 0xFFFE) || !pwfx->nChannels
	    || !pwfx->nBlockAlign || !pwfx->nAvgBytesPerSec)
		return WAVERR_BADFORMAT;
	uint32_t kind = fdwOpen & CALLBACK_TYPEMASK;
	if (kind != CALLBACK_NULL && kind != CALLBACK_FUNCTION && kind != CALLBACK_WINDOW && kind != CALLBACK_EVENT)
		return MMSYSERR_INVALFLAG;
	if (fdwOpen & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
	if (!phwo) return MMSYSERR_INVALPARAM;
	WAVEOUT *w = calloc(1, sizeof *w);
	if (!w) return MMSYSERR_NOMEM;
	w->kind = kind;
	w->callback = dwCallback;
	void *(*domain)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
	w->domain = domain ? domain() : NULL;
	w->instance = dwInstance;
	memcpy(&w->fmt, pwfx, pwfx->wFormatTag == 1 ? 16 : sizeof w->fmt);
	w->slice = pwfx->nAvgBytesPerSec / 50 / pwfx->nBlockAlign * pwfx->nBlockAlign;
	if (!w->slice) w->slice = pwfx->nBlockAlign;
	w->volume = 0xFFFFFFFF;
	w->file = open_wav(pwfx, &w->fmt_end);
	if (!w->file) { free(w); return MMSYSERR_NOTENABLED; }
	pthread_condattr_t ca;
	pthread_condattr_init(&ca);
	pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
	pthread_cond_init(&w->cv, &ca);
	pthread_condattr_destroy(&ca);
	pthread_mutex_init(&w->mu, NULL);
	if (pthread_create(&w->thread, NULL, player, w)) { fclose(w->file); free(w); return MMSYSERR_NOMEM; }
	*phwo = w;
	if (kind == CALLBACK_FUNCTION) notify(w, WOM_OPEN, NULL);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(WAVEOUT *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	if (!pwh || cbwh < sizeof *pwh) return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&hwo->mu);
	pwh->dwFlags = (pwh->dwFlags & ~WHDR_DONE) | WHDR_PREPARED;
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

/* A buffer still queued is taken out of the queue (it is not handed back) and the call says
 * WAVERR_STILLPLAYING, so that no callback can name a header its owner has given up. */
uint32_t waveOutUnprepareHeader(WAVEOUT *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	if (!pwh || cbwh < sizeof *pwh) return MMSYSERR_INVALPARAM;
	uint32_t rc = MMSYSERR_NOERROR;
	pthread_mutex_lock(&hwo->mu);
	if (pwh->dwFlags & WHDR_INQUEUE) {
		for (entry **pe = &hwo->head, *prev = NULL; *pe; prev = *pe, pe = &(*pe)->next) {
			if ((*pe)->hdr != pwh) continue;
			entry *e = *pe;
			*pe = e->next;
			if (hwo->tail == e) hwo->tail = prev;
			free(e->data);
			free(e);
			hwo->gen++;
			pthread_cond_broadcast(&hwo->cv);
			break;
		}
		rc = WAVERR_STILLPLAYING;
	}
	pwh->dwFlags &= ~(WHDR_PREPARED | WHDR_INQUEUE);
	pthread_mutex_unlock(&hwo->mu);
	return rc;
}

uint32_t waveOutWrite(WAVEOUT *hwo, WAVEHDR *pwh, uint32_t cbwh)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	if (!pwh || cbwh < sizeof *pwh) return MMSYSERR_INVALPARAM;
	if (!(pwh->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
	if (pwh->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
	entry *e = calloc(1, sizeof *e);
	uint32_t len = pwh->dwBufferLength - pwh->dwBufferLength % hwo->fmt.nBlockAlign;
	if (!e || !(e->data = malloc(len ? len : 1))) { free(e); return MMSYSERR_NOMEM; }
	memcpy(e->data, pwh->lpData, len);
	e->hdr = pwh;
	e->len = len;
	pthread_mutex_lock(&hwo->mu);
	pwh->dwFlags = (pwh->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
	if (hwo->tail) hwo->tail->next = e; else hwo->head = e;
	hwo->tail = e;
	pthread_cond_broadcast(&hwo->cv);
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(WAVEOUT *hwo)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&hwo->mu);
	if (!hwo->paused) { hwo->paused = 1; hwo->gen++; pthread_cond_broadcast(&hwo->cv); }
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutRestart(WAVEOUT *hwo)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&hwo->mu);
	if (hwo->paused) { hwo->paused = 0; hwo->gen++; pthread_cond_broadcast(&hwo->cv); }
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

/* Stops playing, sets the position to zero and hands every queued buffer back (done) before it
 * returns, on the calling thread. It first waits (a quarter of a second at most: that callback may
 * wait for a lock the caller holds) for a buffer that the player thread is handing back. */
uint32_t waveOutReset(WAVEOUT *hwo)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&hwo->mu);
	entry *flushed = hwo->head;
	hwo->head = hwo->tail = NULL;
	hwo->paused = 0;
	hwo->played = 0;
	hwo->gen++;
	pthread_cond_broadcast(&hwo->cv);
	if (!pthread_equal(pthread_self(), hwo->thread)) {
		struct timespec until;
		clock_gettime(CLOCK_MONOTONIC, &until);
		add_ns(&until, 250000000u);
		while (hwo->in_callback && pthread_cond_timedwait(&hwo->cv, &hwo->mu, &until) != ETIMEDOUT)
			;
	}
	while (flushed) {
		entry *e = flushed;
		flushed = e->next;
		if (!mono_ending()) { give_back(hwo, e); continue; }
		e->hdr->dwFlags = (e->hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
		free(e->data);
		free(e);
	}
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutGetPosition(WAVEOUT *hwo, MMTIME *pmmt, uint32_t cbmmt)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	if (!pmmt || cbmmt < 8) return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&hwo->mu);
	uint64_t bytes = hwo->played;
	pthread_mutex_unlock(&hwo->mu);
	if (pmmt->wType == TIME_SAMPLES)
		pmmt->value = (uint32_t)(bytes / hwo->fmt.nBlockAlign);
	else if (pmmt->wType == TIME_MS)
		pmmt->value = (uint32_t)(bytes * 1000 / hwo->fmt.nAvgBytesPerSec);
	else {
		pmmt->wType = TIME_BYTES;
		pmmt->value = (uint32_t)bytes;
	}
	return MMSYSERR_NOERROR;
}

uint32_t waveOutSetVolume(WAVEOUT *hwo, uint32_t dwVolume)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&hwo->mu);
	hwo->volume = dwVolume;
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutGetVolume(WAVEOUT *hwo, uint32_t *pdwVolume)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	if (!pdwVolume) return MMSYSERR_INVALPARAM;
	pthread_mutex_lock(&hwo->mu);
	*pdwVolume = hwo->volume;
	pthread_mutex_unlock(&hwo->mu);
	return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(WAVEOUT *hwo)
{
	if (!hwo) return MMSYSERR_INVALHANDLE;
	pthread_mutex_lock(&hwo->mu);
	if (hwo->head || pthread_equal(pthread_self(), hwo->thread)) { pthread_mutex_unlock(&hwo->mu); return WAVERR_STILLPLAYING; }
	hwo->quit = 1;
	pthread_cond_broadcast(&hwo->cv);
	pthread_mutex_unlock(&hwo->mu);
	if (mono_ending()) { pthread_detach(hwo->thread); return MMSYSERR_NOERROR; }
	pthread_join(hwo->thread, NULL);
	fclose(hwo->file);
	if (hwo->kind == CALLBACK_FUNCTION) notify(hwo, WOM_CLOSE, NULL);
	pthread_cond_destroy(&hwo->cv);
	pthread_mutex_destroy(&hwo->mu);
	free(hwo);
	return MMSYSERR_NOERROR;
}
