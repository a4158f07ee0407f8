/* Stand-in for the WinMM MIDI input driver (winmm.dll), which Linux lacks; built as libwinmm.so.
   Input devices are the files listed in WINMM_MIDI_IN, separated by ':'; each line of a file is
   one MIDI message in hex bytes ("F8", "F2 12 34", "F0 7E 7F 06 01 F7"). A FIFO can be played live. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint16_t mid, pid; uint32_t version; uint16_t name[32]; uint32_t support; } Caps;
typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags; struct Header *next;
  uintptr_t reserved; uint32_t offset; uintptr_t extra[8]; } Header;
typedef void (*Callback)(void *h, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);
typedef struct { char path[4096]; Callback cb; uintptr_t instance; Header *head, *tail; int reset; pthread_t thread; } Device;
enum { DONE = 1, PREPARED = 2, INQUEUE = 4, MIM_DATA = 0x3C3, MIM_LONGDATA = 0x3C4 };
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Copies the id-th path of WINMM_MIDI_IN into out; returns 0 when there is no such device. */
static int device_path(unsigned id, char *out, size_t size) {
  const char *s = getenv("WINMM_MIDI_IN");
  if (!s || !*s) return 0;
  for (; id; id--) if (!(s = strchr(s, ':'))) return 0; else s++;
  size_t n = strcspn(s, ":");
  if (n >= size) n = size - 1;
  memcpy(out, s, n); out[n] = 0;
  return 1;
}

uint32_t midiInGetNumDevs(void) {
  char path[4096]; uint32_t n = 0;
  while (device_path(n, path, sizeof path)) n++;
  return n;
}

uint32_t midiInGetDevCapsW(uintptr_t id, Caps *caps, uint32_t size) {
  char path[4096];
  if (!device_path(id, path, sizeof path)) return 2;
  char *name = strrchr(path, '/');
  name = name ? name + 1 : path;
  memset(caps, 0, sizeof *caps);
  for (int i = 0; i < 31 && name[i]; i++) caps->name[i] = (unsigned char)name[i];
  return 0;
}

uint32_t midiInOpen(Device **handle, uint32_t id, Callback cb, uintptr_t instance, uint32_t flags) {
  Device *d = calloc(1, sizeof *d);
  if (!device_path(id, d->path, sizeof d->path)) { free(d); return 2; }
  d->cb = cb; d->instance = instance; *handle = d;
  return 0;
}

uint32_t midiInPrepareHeader(Device *d, Header *h, uint32_t size) { h->flags |= PREPARED; return 0; }

uint32_t midiInAddBuffer(Device *d, Header *h, uint32_t size) {
  if (!(h->flags & PREPARED)) return 64;
  if (h->flags & INQUEUE) return 65;
  pthread_mutex_lock(&lock);
  h->flags = (h->flags & ~DONE) | INQUEUE; h->next = NULL;
  if (d->tail) d->tail->next = h; else d->head = h;
  d->tail = h;
  pthread_mutex_unlock(&lock);
  return 0;
}

/* Takes the buffer at the head of the queue and marks it done; the caller holds the lock. */
static Header *take(Device *d) {
  Header *h = d->head;
  if (!h) return NULL;
  if (!(d->head = h->next)) d->tail = NULL;
  h->flags = (h->flags | DONE) & ~INQUEUE;
  return h;
}

static void *reader(void *arg) {
  Device *d = arg; FILE *f = fopen(d->path, "r"); char line[65536];
  unsigned char bytes[sizeof line / 2];
  while (f && fgets(line, sizeof line, f)) {
    size_t n = 0; char *p = line, *end;
    for (unsigned long b; (b = strtoul(p, &end, 16)), end != p; p = end) bytes[n++] = (unsigned char)b;
    if (!n) continue;
    pthread_mutex_lock(&lock);
    Header *h = NULL; int reset = d->reset;
    if (!reset && bytes[0] == 0xF0 && (h = take(d))) {
      h->recorded = n < h->length ? n : h->length;
      memcpy(h->data, bytes, h->recorded);
    }
    pthread_mutex_unlock(&lock);
    if (reset) break;
    if (h) d->cb(d, MIM_LONGDATA, d->instance, (uintptr_t)h, 0);
    else if (bytes[0] != 0xF0) {
      uint32_t raw = 0;
      for (size_t i = 0; i < n && i < 4; i++) raw |= (uint32_t)bytes[i] << (8 * i);
      d->cb(d, MIM_DATA, d->instance, raw, 0);
    }
  }
  if (f) fclose(f);
  return NULL;
}

uint32_t midiInStart(Device *d) { return pthread_create(&d->thread, NULL, reader, d) ? 1 : 0; }

uint32_t midiInReset(Device *d) {
  pthread_mutex_lock(&lock);
  d->reset = 1;
  Header *done = NULL, **last = &done;
  for (Header *h; (h = take(d)); last = &h->next) *last = h;
  *last = NULL;
  pthread_mutex_unlock(&lock);
  for (Header *h = done, *next; h; h = next) { next = h->next; d->cb(d, MIM_LONGDATA, d->instance, (uintptr_t)h, 0); }
  return 0;
}

uint32_t midiInClose(Device *d) { return d->head ? 65 : 0; }
