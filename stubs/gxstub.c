/*
 * Stand-in, not product code: the GX hardware and the Windows device layer, for running the GX Firmware
 * Upgrade tool under Mono on Linux. One library, installed as libwinusb.so, libsetupapi.so, libuser32.so,
 * libUser32.so and libkernel32.so (links to one file, so one state), answers the program's imports of
 * winusb.dll, setupapi.dll, user32.dll and kernel32.dll:
 *  - the attached devices, from GXSTUB_DEVICES ("kind:serial[:fwrev]" comma separated, kind gx, gx2, gx3 or
 *    fw), by default "gx:GX1-0001,gx2:GX2-0002,gx3:GX3-0003";
 *  - SetupDi enumeration, CreateFile, WinUSB (GX, GX2 and the firmware device) and DeviceIoControl (GX3);
 *  - each device acting on the commands the code sends (LibGX.GXDisplay, LibGX2 packets, DriverTest.GXDriver,
 *    LibGX.GXFWDevice), one line on stderr for each;
 *  - WM_DEVICECHANGE to the windows of RegisterDeviceNotification, posted through Mono's XplatUI.PostMessage;
 *  - GetAsyncKeyState for the Ctrl key, read from the X display.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_FUNCTION 1
#define ERROR_GEN_FAILURE 31
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define INVALID_HANDLE ((intptr_t)-1)
#define FILE_BASE 0x40000000
#define WINUSB_BASE 0x50000000

enum { GX, GX2, GX3, FW };
static const char *kind_names[] = { "gx", "gx2", "gx3", "fw" };
static const char *products[] = { "GX", "GX2", "GX3", "GX Firmware Upgrade" };
/* The interface GUIDs Form1 monitors, one for each kind. */
static const GUID guids[] = {
	{ 0xE334284B, 0xFAA2, 0x4608, { 0x90, 0x9A, 0x5B, 0x90, 0xF3, 0x9C, 0x5C, 0x10 } },
	{ 0xE334284B, 0xFAA2, 0x4608, { 0x9A, 0x9A, 0x5B, 0x90, 0xF3, 0x9C, 0x5C, 0x10 } },
	{ 0x2C9213E2, 0xAC26, 0x485C, { 0x8E, 0x26, 0x0C, 0x32, 0x21, 0x35, 0x34, 0x07 } },
	{ 0xB3B6E3D6, 0xBE57, 0x44F4, { 0xB0, 0xFC, 0x51, 0xBC, 0x59, 0x6E, 0x05, 0xF8 } },
};

#define WIDTH 240
#define HEIGHT 64
#define FRAME_BYTES (WIDTH * HEIGHT / 8)
#define MAX_DEVICES 32
#define MAX_SESSIONS 16
#define RESET_MS 500

struct session { int open; unsigned char backlight[3], contrast, frame[FRAME_BYTES]; };

struct device {
	int kind, present, gen, origin, fw; /* origin: the display a firmware device stands for; fw: its firmware device */
	char serial[64], fwrev[32], path[200];
	unsigned char *in; size_t in_len, in_cap; /* bulk IN 0x81 */
	/* GX */
	unsigned char backlight[3], saved_backlight[3], contrast, saved_contrast;
	unsigned char frame[FRAME_BYTES], boot[FRAME_BYTES];
	int boot_in; /* bytes of a boot screen upload received, -1 when none is under way */
	/* GX2 */
	unsigned char slip[8192]; size_t slip_len; int slip_esc;
	/* GX3 */
	struct session sessions[MAX_SESSIONS]; unsigned char ir, splash[4096];
	/* firmware device */
	unsigned char header[64], *image; size_t image_len, image_size; int fw_state;
};
enum { FW_IDLE, FW_IMAGE, FW_BOOT };

static struct device devices[MAX_DEVICES];
static int ndevices;
static struct { int dev, gen; } handles[4096];
static int nhandles;
static struct { intptr_t hwnd; GUID guid; int used; } registrations[64];
static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;

static void say(struct device *d, const char *fmt, ...) __attribute__((format(printf, 2, 3)));
static void say(struct device *d, const char *fmt, ...)
{
	va_list ap;
	fprintf(stderr, "gxstub %s %s: ", kind_names[d->kind], d->serial);
	va_start(ap, fmt);
	vfprintf(stderr, fmt, ap);
	va_end(ap);
	fputc('\n', stderr);
}

static uint32_t crc32(const unsigned char *p, size_t n)
{
	uint32_t c = 0xFFFFFFFF;
	while (n--) {
		c ^= *p++;
		for (int k = 0; k < 8; k++)
			c = (c >> 1) ^ (0xEDB88320 & -(c & 1));
	}
	return ~c;
}

static uint32_t le32(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint32_t be(const unsigned char *p, int n) { uint32_t v = 0; while (n--) v = v << 8 | *p++; return v; }

static void queue(struct device *d, const void *data, size_t n)
{
	if (d->in_len + n > d->in_cap) {
		d->in_cap = (d->in_len + n) * 2;
		d->in = realloc(d->in, d->in_cap);
	}
	memcpy(d->in + d->in_len, data, n);
	d->in_len += n;
}

static void queue_byte(struct device *d, unsigned char c) { queue(d, &c, 1); }

/* ---- device notifications ---- */

struct broadcast { int32_t size, devicetype, reserved; GUID guid; char name[255]; };

static void post(intptr_t hwnd, int32_t msg, intptr_t wparam, intptr_t lparam)
{
	typedef void *(*image_loaded_t)(const char *);
	typedef void *(*class_from_name_t)(void *, const char *, const char *);
	typedef void *(*method_from_name_t)(void *, const char *, int);
	typedef void *(*invoke_t)(void *, void *, void **, void **);
	static void *method;
	static invoke_t invoke;
	if (!method) {
		image_loaded_t image_loaded = (image_loaded_t)dlsym(RTLD_DEFAULT, "mono_image_loaded");
		class_from_name_t class_from_name = (class_from_name_t)dlsym(RTLD_DEFAULT, "mono_class_from_name");
		method_from_name_t method_from_name = (method_from_name_t)dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
		invoke = (invoke_t)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
		void *image = image_loaded ? image_loaded("System.Windows.Forms") : NULL;
		void *klass = image ? class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
		method = klass ? method_from_name(klass, "PostMessage", 4) : NULL;
		if (!method || !invoke) {
			fprintf(stderr, "gxstub: no XplatUI.PostMessage to post device changes through\n");
			return;
		}
	}
	void *args[] = { &hwnd, &msg, &wparam, &lparam };
	void *exc = NULL;
	invoke(method, NULL, args, &exc);
}

static void notify(struct device *d, int arrival)
{
	for (size_t i = 0; i < sizeof registrations / sizeof *registrations; i++) {
		if (!registrations[i].used || memcmp(&registrations[i].guid, &guids[d->kind], sizeof(GUID)))
			continue;
		struct broadcast *b = calloc(1, sizeof *b); /* read by the window when it gets the message */
		b->size = sizeof *b;
		b->devicetype = 5; /* DBT_DEVTYP_DEVICEINTERFACE */
		b->guid = guids[d->kind];
		snprintf(b->name, sizeof b->name, "%s", d->path);
		post(registrations[i].hwnd, 0x0219, arrival ? 0x8000 : 0x8004, (intptr_t)b);
	}
}

static void arrive(struct device *d)
{
	d->present = 1;
	d->gen++;
	d->in_len = d->slip_len = d->slip_esc = 0;
	d->boot_in = -1;
	d->fw_state = FW_IDLE;
	memset(d->sessions, 0, sizeof d->sessions);
	say(d, "arrives as %s", d->path);
	notify(d, 1);
}

static void leave(struct device *d)
{
	d->present = 0;
	say(d, "leaves");
	notify(d, 0);
}

static struct device *add_device(int kind, const char *serial, const char *fwrev)
{
	struct device *d = &devices[ndevices++];
	d->kind = kind;
	d->origin = d->fw = -1;
	snprintf(d->serial, sizeof d->serial, "%s", serial);
	snprintf(d->fwrev, sizeof d->fwrev, "%s", fwrev);
	snprintf(d->path, sizeof d->path, "\\\\?\\gxstub#%s#%s#{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}",
		kind_names[kind], serial, guids[kind].d1, guids[kind].d2, guids[kind].d3, guids[kind].d4[0], guids[kind].d4[1],
		guids[kind].d4[2], guids[kind].d4[3], guids[kind].d4[4], guids[kind].d4[5], guids[kind].d4[6], guids[kind].d4[7]);
	d->contrast = d->saved_contrast = 128;
	memset(d->backlight, 0xFF, 3);
	memset(d->saved_backlight, 0xFF, 3);
	d->boot_in = -1;
	return d;
}

/* A device resets and enumerates again a little after the command: it leaves, and the other one arrives. */
static void *move_later(void *arg)
{
	struct device **move = arg;
	typedef void *(*attach_t)(void *);
	typedef void *(*domain_t)(void);
	typedef void (*detach_t)(void *);
	attach_t attach = (attach_t)dlsym(RTLD_DEFAULT, "mono_thread_attach");
	domain_t domain = (domain_t)dlsym(RTLD_DEFAULT, "mono_get_root_domain");
	detach_t detach = (detach_t)dlsym(RTLD_DEFAULT, "mono_thread_detach");
	void *thread = attach && domain ? attach(domain()) : NULL; /* to post through Mono */
	usleep(RESET_MS * 1000);
	pthread_mutex_lock(&lock);
	leave(move[0]);
	if (move[1])
		arrive(move[1]);
	pthread_mutex_unlock(&lock);
	if (thread && detach)
		detach(thread);
	free(move);
	return NULL;
}

static void move_device(struct device *from, struct device *to)
{
	struct device **move = malloc(2 * sizeof *move);
	pthread_t thread;
	move[0] = from;
	move[1] = to;
	pthread_create(&thread, NULL, move_later, move);
	pthread_detach(thread);
}

/* The display switches to its firmware upgrade device. */
static void switch_to_firmware(struct device *d)
{
	if (d->fw < 0) {
		struct device *f = add_device(FW, d->serial, d->fwrev);
		f->origin = d - devices;
		d->fw = f - devices;
	}
	say(d, "switches to its firmware device");
	move_device(d, &devices[d->fw]);
}

static void load(void)
{
	static int loaded;
	if (loaded)
		return;
	loaded = 1;
	const char *env = getenv("GXSTUB_DEVICES");
	char *list = strdup(env ? env : "gx:GX1-0001,gx2:GX2-0002,gx3:GX3-0003"), *save = NULL;
	for (char *item = strtok_r(list, ",", &save); item && ndevices < MAX_DEVICES / 2; item = strtok_r(NULL, ",", &save)) {
		char *serial = strchr(item, ':'), *fwrev;
		if (!serial)
			continue;
		*serial++ = 0;
		fwrev = strchr(serial, ':');
		if (fwrev)
			*fwrev++ = 0;
		for (int k = GX; k <= FW; k++)
			if (!strcasecmp(item, kind_names[k])) {
				struct device *d = add_device(k, serial, fwrev ? fwrev : "1.00");
				d->present = 1;
				d->gen = 1;
			}
	}
	free(list);
}

static void enter(void)
{
	pthread_mutex_lock(&lock);
	load();
}

static BOOL done(BOOL ok, int error)
{
	pthread_mutex_unlock(&lock);
	if (!ok)
		errno = error;
	return ok;
}

/* The present device behind a CreateFile or WinUsb_Initialize handle. */
static struct device *lookup(intptr_t h, intptr_t base)
{
	intptr_t i = h - base;
	if (i < 0 || i >= nhandles)
		return NULL;
	struct device *d = &devices[handles[i].dev];
	return d->present && d->gen == handles[i].gen ? d : NULL;
}

/* ---- GX: raw commands, first byte of each write ---- */

static void gx_write(struct device *d, const unsigned char *p, size_t n)
{
	if (d->boot_in >= 0) { /* 64 packets of 64 bytes after 0x0D */
		for (size_t i = 0; i < n && d->boot_in < 4096; i++, d->boot_in++)
			if (d->boot_in < FRAME_BYTES)
				d->boot[d->boot_in] = p[i];
		if (d->boot_in == 4096) {
			say(d, "boot screen uploaded");
			d->boot_in = -1;
		}
		return;
	}
	unsigned char props[32] = { 0x01, WIDTH >> 8, WIDTH & 0xFF, HEIGHT >> 8, HEIGHT & 0xFF, 0, 0, 24 };
	switch (p[0]) {
	case 0x01:
		memset(d->frame, 0, FRAME_BYTES);
		memcpy(d->frame, p + 1, n - 1 < FRAME_BYTES ? n - 1 : FRAME_BYTES);
		say(d, "frame");
		break;
	case 0x02:
		if (n < 6)
			return;
		memcpy(d->backlight, p + 2, 3);
		if (p[5])
			memcpy(d->saved_backlight, p + 2, 3);
		say(d, "backlight %02x%02x%02x%s", p[2], p[3], p[4], p[5] ? " saved" : "");
		break;
	case 0x03:
		if (n < 3)
			return;
		d->contrast = p[1];
		if (p[2])
			d->saved_contrast = p[1];
		say(d, "contrast %d%s", p[1], p[2] ? " saved" : "");
		break;
	case 0x04:
		queue(d, props, sizeof props);
		say(d, "props");
		break;
	case 0x05:
		queue(d, d->frame, FRAME_BYTES);
		say(d, "grab");
		break;
	case 0x06:
		queue(d, d->backlight, 3);
		say(d, "get backlight");
		break;
	case 0x07:
		queue_byte(d, d->contrast);
		say(d, "get contrast");
		break;
	case 0x0A:
		memcpy(d->backlight, d->saved_backlight, 3);
		say(d, "restore backlight");
		break;
	case 0x0B:
		queue(d, d->boot, FRAME_BYTES);
		say(d, "get boot screen");
		break;
	case 0x0C:
		d->contrast = d->saved_contrast;
		say(d, "restore contrast");
		break;
	case 0x0D:
		d->boot_in = 0;
		say(d, "boot screen upload");
		break;
	}
}

/* ---- GX2: LibGX2 packets in SLIP frames ---- */

static void slip_put(unsigned char *out, size_t *o, unsigned char c)
{
	if (c == 0xC0 || c == 0xDB) {
		out[(*o)++] = 0xDB;
		out[(*o)++] = c == 0xC0 ? 0xDC : 0xDD;
	} else
		out[(*o)++] = c;
}

static void gx2_reply(struct device *d, uint32_t ep, uint32_t cmd, int has_tid, uint32_t tid, uint32_t status,
	const unsigned char *data, size_t len)
{
	unsigned char pk[256], out[512];
	size_t n = 0, o = 0;
	pk[n++] = 0x08 | 0x10 | (has_tid ? 0x20 : 0) | 0x40; /* endpoint/command, length, transaction, status */
	uint32_t fields[] = { ep, cmd, len, tid, status };
	int sizes[] = { 2, 2, 4, has_tid ? 2 : 0, 2 };
	for (int f = 0; f < 5; f++)
		for (int b = sizes[f] - 1; b >= 0; b--)
			pk[n++] = fields[f] >> (8 * b);
	memcpy(pk + n, data, len);
	n += len;
	for (size_t i = 0; i < n; i++)
		slip_put(out, &o, pk[i]);
	out[o++] = 0xC0;
	queue(d, out, o);
}

static void gx2_packet(struct device *d, const unsigned char *p, size_t n)
{
	size_t i = 1;
	int h1 = p[0], h2 = 0, has_tid = 0;
	uint32_t ep = 0, cmd = 0, len = 0, tid = 0;
	if (h1 & 0x80) {
		if (n < 2)
			return;
		h2 = p[i++];
	}
	i += (h1 & 0x01 ? 1 : 0) + (h1 & 0x02 ? 8 : 0) + (h1 & 0x04 ? 8 : 0);
	if (h1 & 0x08) {
		if (n < i + 4)
			return;
		ep = be(p + i, 2);
		cmd = be(p + i + 2, 2);
		i += 4;
	}
	if (h1 & 0x10) {
		if (n < i + 4)
			return;
		len = be(p + i, 4);
		i += 4;
	}
	if (h1 & 0x20) {
		if (n < i + 2)
			return;
		tid = be(p + i, 2);
		has_tid = 1;
		i += 2;
	}
	i += (h1 & 0x40 ? 2 : 0) + (h2 & 0x02 ? 2 : 0);
	if (n < i + len)
		return;
	if (ep == 0x4758 && cmd == 0x4543 && len == 4) { /* GX EC */
		say(d, "GX EC %08x", be(p + i, 4));
		gx2_reply(d, ep, cmd, has_tid, tid, 0, p + i, 4);
	} else if (ep == 0x4642 && cmd == 0x474D) { /* FB GM */
		char fields[64];
		int m = snprintf(fields, sizeof fields, "W%c%d%cH%c%d%c", 0, WIDTH, 0, 0, HEIGHT, 0);
		say(d, "FB GM");
		gx2_reply(d, ep, cmd, has_tid, tid, 0, (unsigned char *)fields, m);
	} else if (ep == 0x4456 && cmd == 0x5858) { /* DV XX */
		say(d, "DV XX");
		switch_to_firmware(d);
	} else {
		say(d, "unknown command %c%c %c%c", ep >> 8, ep & 0xFF, cmd >> 8, cmd & 0xFF);
		gx2_reply(d, ep, cmd, has_tid, tid, 32913 /* UnkownCommand */, NULL, 0);
	}
}

static void gx2_write(struct device *d, const unsigned char *p, size_t n)
{
	for (size_t i = 0; i < n && d->present; i++) {
		unsigned char c = p[i];
		if (d->slip_esc) {
			d->slip_esc = 0;
			c = c == 0xDC ? 0xC0 : c == 0xDD ? 0xDB : c;
		} else if (c == 0xDB) {
			d->slip_esc = 1;
			continue;
		} else if (c == 0xC0) {
			if (d->slip_len)
				gx2_packet(d, d->slip, d->slip_len);
			d->slip_len = 0;
			continue;
		}
		if (d->slip_len < sizeof d->slip)
			d->slip[d->slip_len++] = c;
	}
}

/* ---- firmware upgrade device, as GXFWDevice drives it ---- */

static void fw_write(struct device *d, const unsigned char *p, size_t n)
{
	if (d->fw_state == FW_BOOT) {
		say(d, "boot screen received");
		queue_byte(d, 'x');
		d->fw_state = FW_IDLE;
	} else if (d->fw_state == FW_IMAGE) {
		size_t take = d->image_size - d->image_len < n ? d->image_size - d->image_len : n;
		memcpy(d->image + d->image_len, p, take);
		d->image_len += take;
		if (d->image_len < d->image_size)
			return;
		uint32_t crc = d->image_size > 32 ? crc32(d->image + 32, d->image_size - 32) : crc32(NULL, 0);
		int match = crc == le32(d->header + 16);
		say(d, "image of %zu bytes in, CRC %s", d->image_size, match ? "matches" : "mismatch");
		queue_byte(d, match ? 'x' : 'u');
		d->fw_state = FW_IDLE;
	}
}

static BOOL fw_control(struct device *d, int request, const unsigned char *buf, uint32_t len)
{
	switch (request) {
	case 0x10:
		if (len < 64 || crc32(buf, 60) != le32(buf + 60)) {
			say(d, "upload header refused");
			queue_byte(d, 'n');
			return 1;
		}
		memcpy(d->header, buf, 64);
		d->image_size = le32(buf + 12);
		d->image_len = 0;
		d->image = realloc(d->image, d->image_size + 1);
		d->fw_state = FW_IMAGE;
		say(d, "upload header, %zu bytes to come", d->image_size);
		queue_byte(d, 's');
		return 1;
	case 0x40:
		d->fw_state = FW_BOOT;
		say(d, "boot screen upload");
		queue_byte(d, 's');
		return 1;
	case 0x3F:
		say(d, "reset");
		move_device(d, d->origin >= 0 ? &devices[d->origin] : NULL);
		return 1;
	}
	return 0;
}

/* ---- kernel32 ---- */

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
	uint32_t flags, void *template)
{
	enter();
	for (int i = 0; i < ndevices; i++)
		if (devices[i].present && !strcasecmp(devices[i].path, name) && nhandles < 4096) {
			handles[nhandles].dev = i;
			handles[nhandles].gen = devices[i].gen;
			intptr_t h = FILE_BASE + nhandles++;
			done(1, 0);
			return h;
		}
	done(0, ERROR_FILE_NOT_FOUND);
	return INVALID_HANDLE;
}

static void string_descriptor(const char *s, unsigned char *out, int size, int *written)
{
	int n = 2;
	for (; *s && n + 2 <= size; s++, n += 2) {
		out[n] = *s;
		out[n + 1] = 0;
	}
	out[0] = n;
	out[1] = 3;
	*written = n;
}

BOOL DeviceIoControl(intptr_t h, uint32_t code, unsigned char *in, int in_size, unsigned char *out, int out_size,
	int *returned, void *overlapped)
{
	enter();
	struct device *d = lookup(h, FILE_BASE);
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	if (d->kind != GX3)
		return done(0, ERROR_INVALID_FUNCTION);
	int fn = ((code >> 2) & 0xFFF) - 0x800, id = in_size >= 4 ? (int)le32(in) - 1 : -1;
	struct session *s = id >= 0 && id < MAX_SESSIONS && d->sessions[id].open ? &d->sessions[id] : NULL;
	*returned = 0;
	switch (fn) {
	case 1: /* raw backlight */
		if (in_size < 3)
			return done(0, ERROR_GEN_FAILURE);
		memcpy(d->backlight, in, 3);
		say(d, "backlight %02x%02x%02x", in[0], in[1], in[2]);
		break;
	case 4: /* splash screen */
		*returned = out_size < 4096 ? out_size : 4096;
		memcpy(out, d->splash, *returned);
		say(d, "get splash screen");
		break;
	case 7: /* saved default backlight */
		if (in_size < 3)
			return done(0, ERROR_GEN_FAILURE);
		memcpy(d->saved_backlight, in, 3);
		say(d, "default backlight %02x%02x%02x", in[0], in[1], in[2]);
		break;
	case 8: /* saved default contrast */
		if (in_size < 1)
			return done(0, ERROR_GEN_FAILURE);
		d->saved_contrast = in[0];
		say(d, "default contrast %d", in[0]);
		break;
	case 9: /* session create */
		for (id = 0; id < MAX_SESSIONS && d->sessions[id].open; id++)
			;
		if (id == MAX_SESSIONS || out_size < 4)
			return done(0, ERROR_GEN_FAILURE);
		memset(&d->sessions[id], 0, sizeof d->sessions[id]);
		d->sessions[id].open = 1;
		id++;
		memcpy(out, &id, 4);
		*returned = 4;
		say(d, "session %d \"%.*s\"", id, in_size, (char *)in);
		break;
	case 10: /* session close */
		if (out_size < 4)
			return done(0, ERROR_GEN_FAILURE);
		id = s != NULL;
		if (s)
			s->open = 0;
		memcpy(out, &id, 4);
		*returned = 4;
		say(d, "session close");
		break;
	case 11: /* session frame */
		if (!s || in_size < 8)
			return done(0, ERROR_GEN_FAILURE);
		memset(s->frame, 0, FRAME_BYTES);
		memcpy(s->frame, in + 8, in_size - 8 < FRAME_BYTES ? in_size - 8 : FRAME_BYTES);
		say(d, "session frame");
		break;
	case 12: /* session contrast */
		if (!s || in_size < 5)
			return done(0, ERROR_GEN_FAILURE);
		s->contrast = in[4];
		say(d, "session contrast %d", in[4]);
		break;
	case 13: /* session backlight */
		if (!s || in_size < 7)
			return done(0, ERROR_GEN_FAILURE);
		memcpy(s->backlight, in + 4, 3);
		say(d, "session backlight %02x%02x%02x", in[4], in[5], in[6]);
		break;
	case 15: /* FW revision */
	case 16: /* serial */
		string_descriptor(fn == 15 ? d->fwrev : d->serial, out, out_size, returned);
		say(d, fn == 15 ? "get FW revision" : "get serial");
		break;
	case 17: /* get saved default backlight */
		if (out_size < 3)
			return done(0, ERROR_GEN_FAILURE);
		memcpy(out, d->saved_backlight, 3);
		*returned = 3;
		say(d, "get default backlight");
		break;
	case 18: /* get saved default contrast */
		if (out_size < 1)
			return done(0, ERROR_GEN_FAILURE);
		out[0] = d->saved_contrast;
		*returned = 1;
		say(d, "get default contrast");
		break;
	case 19: /* START_FWU */
		switch_to_firmware(d);
		break;
	case 20: /* get IR state */
		if (out_size < 1)
			return done(0, ERROR_GEN_FAILURE);
		out[0] = d->ir;
		*returned = 1;
		say(d, "get IR state");
		break;
	case 21: /* set IR state */
		if (in_size < 1)
			return done(0, ERROR_GEN_FAILURE);
		d->ir = in[0];
		say(d, "IR state %d", in[0]);
		break;
	default:
		return done(0, ERROR_INVALID_FUNCTION);
	}
	return done(1, 0);
}

/* ---- setupapi ---- */

struct info_set { int count, devs[MAX_DEVICES]; };
struct interface_data { int32_t size; GUID guid; int32_t flags; intptr_t reserved; };

intptr_t SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *parent, uint32_t flags)
{
	enter();
	struct info_set *set = calloc(1, sizeof *set);
	for (int i = 0; i < ndevices; i++)
		if (devices[i].present && !memcmp(guid, &guids[devices[i].kind], sizeof(GUID)))
			set->devs[set->count++] = i;
	done(1, 0);
	return (intptr_t)set;
}

BOOL SetupDiEnumDeviceInterfaces(struct info_set *set, void *info, const GUID *guid, uint32_t index,
	struct interface_data *data)
{
	if ((int)index >= set->count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	data->guid = *guid;
	data->flags = 1; /* SPINT_ACTIVE */
	data->reserved = set->devs[index];
	return 1;
}

BOOL SetupDiGetDeviceInterfaceDetail(struct info_set *set, struct interface_data *data, unsigned char *detail,
	uint32_t size, uint32_t *required, void *info)
{
	enter();
	const char *path = devices[data->reserved].path;
	if (size < 4 + strlen(path) + 1)
		return done(0, 122 /* ERROR_INSUFFICIENT_BUFFER */);
	strcpy((char *)detail + 4, path);
	return done(1, 0);
}

BOOL SetupDiDestroyDeviceInfoList(struct info_set *set)
{
	free(set);
	return 1;
}

/* ---- user32 ---- */

struct filter { uint32_t size, devicetype, reserved; GUID guid; };

intptr_t RegisterDeviceNotification(intptr_t hwnd, struct filter *f, uint32_t flags)
{
	enter();
	for (size_t i = 0; i < sizeof registrations / sizeof *registrations; i++)
		if (!registrations[i].used) {
			registrations[i].used = 1;
			registrations[i].hwnd = hwnd;
			registrations[i].guid = f->guid;
			done(1, 0);
			return i + 1;
		}
	done(0, ERROR_GEN_FAILURE);
	return 0;
}

BOOL UnregisterDeviceNotification(intptr_t h)
{
	enter();
	if (h < 1 || h > (intptr_t)(sizeof registrations / sizeof *registrations))
		return done(0, ERROR_GEN_FAILURE);
	registrations[h - 1].used = 0;
	return done(1, 0);
}

/* The high bit while Ctrl (VK_CONTROL) is held on the X display. */
short GetAsyncKeyState(int key)
{
	typedef void *(*open_t)(const char *);
	typedef int (*keymap_t)(void *, char *);
	typedef unsigned char (*keycode_t)(void *, unsigned long);
	typedef int (*close_t)(void *);
	void *x11 = dlopen("libX11.so.6", RTLD_NOW);
	if (key != 0x11 || !x11)
		return 0;
	open_t open_display = (open_t)dlsym(x11, "XOpenDisplay");
	keymap_t query_keymap = (keymap_t)dlsym(x11, "XQueryKeymap");
	keycode_t to_keycode = (keycode_t)dlsym(x11, "XKeysymToKeycode");
	close_t close_display = (close_t)dlsym(x11, "XCloseDisplay");
	void *display = open_display(NULL);
	short state = 0;
	if (display) {
		char keys[32];
		query_keymap(display, keys);
		unsigned long syms[] = { 0xFFE3, 0xFFE4 }; /* XK_Control_L, XK_Control_R */
		for (int i = 0; i < 2; i++) {
			unsigned char k = to_keycode(display, syms[i]);
			if (k && keys[k / 8] & (1 << (k % 8)))
				state = (short)0x8000;
		}
		close_display(display);
	}
	return state;
}

/* ---- winusb ---- */

#pragma pack(push, 1)
struct setup_packet { uint8_t request_type, request; uint16_t value, index, length; };
#pragma pack(pop)
struct pipe_information { int32_t type; uint8_t id; uint16_t max_packet; uint8_t interval; };

BOOL WinUsb_Initialize(intptr_t file, intptr_t *winusb)
{
	enter();
	struct device *d = lookup(file, FILE_BASE);
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	if (d->kind == GX3) /* bound to its own kernel driver, not to WinUSB */
		return done(0, ERROR_INVALID_FUNCTION);
	*winusb = WINUSB_BASE + (file - FILE_BASE);
	return done(1, 0);
}

BOOL WinUsb_Free(intptr_t h)
{
	return 1;
}

BOOL WinUsb_GetDescriptor(intptr_t h, uint8_t type, uint8_t index, uint16_t language, unsigned char *buf,
	uint32_t size, uint32_t *transferred)
{
	enter();
	struct device *d = lookup(h, WINUSB_BASE);
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	unsigned char desc[256] = { 0 };
	int n;
	if (type == 1) {
		unsigned char device[18] = { 18, 1, 0x00, 0x02, 0xFF, 0, 0, 64, 0, 0, 0, 0, 0, 1, 1, 2, 3, 1 };
		memcpy(desc, device, n = 18);
	} else if (type == 2) {
		unsigned char config[9] = { 9, 2, 9, 0, 1, 1, 0, 0x80, 50 };
		memcpy(desc, config, n = 9);
	} else if (type == 3 && index == 0) {
		unsigned char languages[4] = { 4, 3, 0x09, 0x04 };
		memcpy(desc, languages, n = 4);
	} else if (type == 3 && (index == 1 || index == 2 || index == 3 || index == 6)) {
		const char *s = index == 1 ? "GarleVio" : index == 2 ? products[d->kind] : index == 3 ? d->serial : d->fwrev;
		string_descriptor(s, desc, sizeof desc, &n);
	} else
		return done(0, ERROR_GEN_FAILURE);
	*transferred = (uint32_t)n < size ? (uint32_t)n : size;
	memcpy(buf, desc, *transferred);
	return done(1, 0);
}

BOOL WinUsb_QueryInterfaceSettings(intptr_t h, uint8_t alternate, unsigned char *desc)
{
	enter();
	if (!lookup(h, WINUSB_BASE))
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	unsigned char interface[9] = { 9, 4, 0, 0, 2, 0xFF, 0, 0, 0 };
	memcpy(desc, interface, 9);
	return done(1, 0);
}

BOOL WinUsb_QueryPipe(intptr_t h, uint8_t alternate, uint8_t index, struct pipe_information *info)
{
	enter();
	if (!lookup(h, WINUSB_BASE))
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	if (index > 1)
		return done(0, ERROR_NO_MORE_ITEMS);
	info->type = 2; /* bulk */
	info->id = index == 0 ? 0x81 : 0x01;
	info->max_packet = 64;
	info->interval = 0;
	return done(1, 0);
}

BOOL WinUsb_SetPipePolicy(intptr_t h, uint8_t pipe, uint32_t policy, uint32_t length, void *value)
{
	enter();
	return done(lookup(h, WINUSB_BASE) != NULL, ERROR_DEVICE_NOT_CONNECTED);
}

BOOL WinUsb_ReadPipe(intptr_t h, uint8_t pipe, unsigned char *buf, uint32_t size, uint32_t *transferred, void *overlapped)
{
	enter();
	struct device *d = lookup(h, WINUSB_BASE);
	*transferred = 0;
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	if (pipe != 0x81)
		return done(0, ERROR_INVALID_FUNCTION);
	if (!d->in_len)
		return done(0, ERROR_SEM_TIMEOUT);
	*transferred = d->in_len < size ? d->in_len : size;
	memcpy(buf, d->in, *transferred);
	memmove(d->in, d->in + *transferred, d->in_len - *transferred);
	d->in_len -= *transferred;
	return done(1, 0);
}

BOOL WinUsb_WritePipe(intptr_t h, uint8_t pipe, const unsigned char *buf, uint32_t size, uint32_t *transferred,
	void *overlapped)
{
	enter();
	struct device *d = lookup(h, WINUSB_BASE);
	*transferred = 0;
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	if (pipe != 0x01)
		return done(0, ERROR_INVALID_FUNCTION);
	*transferred = size;
	if (size && d->kind == GX)
		gx_write(d, buf, size);
	else if (d->kind == GX2)
		gx2_write(d, buf, size);
	else if (d->kind == FW)
		fw_write(d, buf, size);
	return done(1, 0);
}

BOOL WinUsb_ControlTransfer(intptr_t h, struct setup_packet setup, unsigned char *buf, uint32_t size,
	uint32_t *transferred, void *overlapped)
{
	enter();
	struct device *d = lookup(h, WINUSB_BASE);
	*transferred = 0;
	if (!d)
		return done(0, ERROR_DEVICE_NOT_CONNECTED);
	BOOL ok = 0;
	if (d->kind == GX && setup.request == 0x18) {
		switch_to_firmware(d);
		ok = 1;
	} else if (d->kind == FW)
		ok = fw_control(d, setup.request, buf, size);
	if (ok)
		*transferred = size;
	return done(ok, ERROR_GEN_FAILURE);
}

BOOL WinUsb_ResetPipe(intptr_t h, uint8_t pipe)
{
	enter();
	struct device *d = lookup(h, WINUSB_BASE);
	if (d && pipe == 0x81)
		d->in_len = 0;
	return done(d != NULL, ERROR_DEVICE_NOT_CONNECTED);
}

BOOL WinUsb_AbortPipe(intptr_t h, uint8_t pipe)
{
	enter();
	return done(lookup(h, WINUSB_BASE) != NULL, ERROR_DEVICE_NOT_CONNECTED);
}
