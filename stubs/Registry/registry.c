/*
 * Stand-in for Windows' registry, for running the registry editor's core (006_Reg) where there is none.
 * It exports the functions the core calls - advapi32's Reg*W, ntdll's NtQueryKey and NtSetValueKey,
 * shlwapi's SHLoadIndirectString, kernel32's GetACP and QueryDosDeviceW - with their Windows signatures
 * (UTF-16 strings, Win32 error codes, NTSTATUS for ntdll), over a tree of keys kept in files.
 *
 * The files live in the folder WELRADEX_REGISTRY_ROOT names (read on first use; without it
 * ~/.local/share/welradex/registry-stand-in): HKLM.hive (the machine), HKU.hive (the users) and
 * HKCU.hive (the current user). HKEY_CLASSES_ROOT is HKLM\SOFTWARE\Classes, HKEY_CURRENT_CONFIG is
 * HKLM\SYSTEM\CurrentControlSet\Hardware Profiles\Current. Names keep their case and are looked up
 * without it; subkeys are listed in that order, values in the order they were made; a value is a type and
 * raw bytes; a key has a class and a last-write time. A change rewrites its hive's file (a new file moved
 * into place, under a lock on the folder's "lock" file); a file changed by another process is read again.
 * Writes to the machine's hives (HKLM, HKU) are denied (5) unless the process runs as root, the way
 * Windows denies them to a program that does not run as administrator; writes to a hive whose file the
 * process may not write are denied too.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <locale.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <wctype.h>

typedef uint16_t WCHAR;
typedef intptr_t HKEY;
typedef int32_t LONG;
typedef uint32_t DWORD;

#define EXPORT __attribute__((visibility("default")))

enum { OK = 0, NOT_FOUND = 2, DENIED = 5, BAD_HANDLE = 6, BAD_PARAMETER = 87, EXISTS = 183, MORE_DATA = 234,
       NO_MORE_ITEMS = 259, BAD_DB = 1009, KEY_DELETED = 1018, IO_FAILED = 1016, MUST_BE_VOLATILE = 1021 };
enum { QUERY_VALUE = 0x1, SET_VALUE = 0x2, CREATE_SUB_KEY = 0x4, ENUMERATE_SUB_KEYS = 0x8, CREATE_LINK = 0x20,
       DELETE = 0x10000, WRITE_DAC = 0x40000, WRITE_OWNER = 0x80000, MAXIMUM_ALLOWED = 0x2000000 };
#define WRITES (SET_VALUE | CREATE_SUB_KEY | CREATE_LINK | DELETE | WRITE_DAC | WRITE_OWNER)
#define STATUS_ACCESS_DENIED ((LONG)0xC0000022)
#define STATUS_INVALID_HANDLE ((LONG)0xC0000008)
#define STATUS_INVALID_INFO_CLASS ((LONG)0xC0000003)
#define STATUS_BUFFER_OVERFLOW ((LONG)0x80000005)
#define STATUS_KEY_DELETED ((LONG)0xC000017C)
#define STATUS_UNSUCCESSFUL ((LONG)0xC0000001)

typedef struct Value { WCHAR *name; DWORD type, size; uint8_t *data; } Value;
typedef struct Key {
    WCHAR *name, *class;
    int64_t written;                /* FILETIME: 100 ns ticks since 1601 */
    int volatile_;
    struct Key **subs; DWORD nsubs; /* in the order of their names, case ignored */
    Value *values; DWORD nvalues;   /* in the order they were made */
} Key;
typedef struct Hive { const char *file; int machine; Key *root; struct stat seen; } Hive;
enum { MACHINE, USERS, CURRENT_USER };
static Hive hives[] = { { "HKLM.hive", 1 }, { "HKU.hive", 1 }, { "HKCU.hive", 0 } };

/* An open key: its hive and its path there, names as the tree spells them. */
typedef struct Handle { int hive; WCHAR *path; DWORD access; } Handle;
static Handle **handles; static size_t nhandles;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char root[4096];
static locale_t utf8;

/* ---- UTF-16 text ---- */

static size_t wlen(const WCHAR *s) { size_t n = 0; if (s) while (s[n]) n++; return n; }
static WCHAR *wdupn(const WCHAR *s, size_t n) { WCHAR *d = malloc((n + 1) * 2); memcpy(d, s, n * 2); d[n] = 0; return d; }
static WCHAR *wdup(const WCHAR *s) { return wdupn(s ? s : (const WCHAR *)u"", wlen(s)); }
static WCHAR fold(WCHAR c) {
    if (c < 128) return c >= 'a' && c <= 'z' ? c - 32 : c;
    if (c >= 0xD800 && c <= 0xDFFF) return c;
    return utf8 ? (WCHAR)towupper_l(c, utf8) : c;
}
/* Compares two names without their case, as the registry orders and finds them. */
static int wcmpi(const WCHAR *a, size_t an, const WCHAR *b, size_t bn) {
    for (size_t i = 0; i < an && i < bn; i++)
        if (fold(a[i]) != fold(b[i])) return fold(a[i]) < fold(b[i]) ? -1 : 1;
    return an == bn ? 0 : an < bn ? -1 : 1;
}
/* a + "\" + b, either may be empty. */
static WCHAR *wjoin(const WCHAR *a, const WCHAR *b, size_t bn) {
    size_t an = wlen(a); WCHAR *d = malloc((an + bn + 2) * 2);
    memcpy(d, a, an * 2);
    if (an && bn) d[an++] = '\\';
    memcpy(d + an, b, bn * 2); d[an + bn] = 0;
    return d;
}
static size_t utf8_of(const WCHAR *s, size_t n, char *out, size_t max) {
    size_t o = 0;
    for (size_t i = 0; i < n && o + 4 < max; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 63); out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
    return o;
}

static int64_t now(void) {
    struct timespec t; clock_gettime(CLOCK_REALTIME, &t);
    return ((int64_t)t.tv_sec + 11644473600LL) * 10000000LL + t.tv_nsec / 100;
}

/* ---- The tree ---- */

static Key *new_key(const WCHAR *name, size_t n) {
    Key *k = calloc(1, sizeof *k);
    k->name = wdupn(name, n); k->class = wdup(NULL); k->written = now();
    return k;
}
static void free_key(Key *k) {
    for (DWORD i = 0; i < k->nsubs; i++) free_key(k->subs[i]);
    for (DWORD i = 0; i < k->nvalues; i++) { free(k->values[i].name); free(k->values[i].data); }
    free(k->subs); free(k->values); free(k->name); free(k->class); free(k);
}
/* Where a subkey of that name is, or would go (*found says which). */
static DWORD place(Key *k, const WCHAR *name, size_t n, int *found) {
    DWORD lo = 0, hi = k->nsubs;
    while (lo < hi) {
        DWORD mid = (lo + hi) / 2;
        int c = wcmpi(k->subs[mid]->name, wlen(k->subs[mid]->name), name, n);
        if (c == 0) { *found = 1; return mid; }
        if (c < 0) lo = mid + 1; else hi = mid;
    }
    *found = 0;
    return lo;
}
static Key *child(Key *k, const WCHAR *name, size_t n) { int f; DWORD i = place(k, name, n, &f); return f ? k->subs[i] : NULL; }
static void insert(Key *k, Key *sub) {
    int f; DWORD i = place(k, sub->name, wlen(sub->name), &f);
    k->subs = realloc(k->subs, (k->nsubs + 1) * sizeof *k->subs);
    memmove(k->subs + i + 1, k->subs + i, (k->nsubs - i) * sizeof *k->subs);
    k->subs[i] = sub; k->nsubs++;
}
static Key *detach(Key *k, DWORD i) {
    Key *sub = k->subs[i];
    memmove(k->subs + i, k->subs + i + 1, (--k->nsubs - i) * sizeof *k->subs);
    return sub;
}
static Value *value(Key *k, const WCHAR *name) {
    for (DWORD i = 0; i < k->nvalues; i++)
        if (!wcmpi(k->values[i].name, wlen(k->values[i].name), name ? name : (const WCHAR *)u"", wlen(name))) return &k->values[i];
    return NULL;
}

/* Walks a path of names from k: each key, made where missing when make is set (*made counts them); the
 * path the tree spells is appended to *spelled when given. */
static Key *walk(Key *k, const WCHAR *path, int make, int *made, WCHAR **spelled) {
    const WCHAR *p = path ? path : (const WCHAR *)u"";
    while (*p && k) {
        const WCHAR *end = p; while (*end && *end != '\\') end++;
        if (end > p) {
            Key *next = child(k, p, end - p);
            if (!next && make) { next = new_key(p, end - p); next->volatile_ = make > 1; insert(k, next); k->written = now(); (*made)++; }
            k = next;
            if (k && spelled) { WCHAR *s = wjoin(*spelled, k->name, wlen(k->name)); free(*spelled); *spelled = s; }
        }
        p = *end ? end + 1 : end;
    }
    return k;
}

/* ---- Files ---- */

static void find_root(void) {
    if (root[0]) return;
    const char *r = getenv("WELRADEX_REGISTRY_ROOT"), *home = getenv("HOME");
    if (r && *r) snprintf(root, sizeof root, "%s", r);
    else snprintf(root, sizeof root, "%s/.local/share/welradex/registry-stand-in", home ? home : "/tmp");
    utf8 = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
}
static void file_of(int h, char *out, size_t n) { snprintf(out, n, "%s/%s", root, hives[h].file); }

typedef struct Reader { const uint8_t *p, *end; int bad; } Reader;
static uint32_t get(Reader *r, int n) {
    if (r->end - r->p < n) { r->bad = 1; return 0; }
    uint32_t v = 0; for (int i = n - 1; i >= 0; i--) v = v << 8 | r->p[i];
    r->p += n; return v;
}
static WCHAR *get_text(Reader *r) {
    uint32_t n = get(r, 2);
    if (r->end - r->p < (ptrdiff_t)n * 2) { r->bad = 1; return wdup(NULL); }
    WCHAR *s = malloc((n + 1) * 2);
    for (uint32_t i = 0; i < n; i++) s[i] = r->p[2 * i] | r->p[2 * i + 1] << 8;
    s[n] = 0; r->p += n * 2; return s;
}
static Key *read_key(Reader *r, int depth) {
    Key *k = calloc(1, sizeof *k);
    k->name = get_text(r); k->class = get_text(r);
    k->written = get(r, 4); k->written |= (int64_t)get(r, 4) << 32;
    k->volatile_ = get(r, 1);
    DWORD nv = get(r, 4);
    for (DWORD i = 0; i < nv && !r->bad; i++) {
        k->values = realloc(k->values, (k->nvalues + 1) * sizeof *k->values);
        Value *v = &k->values[k->nvalues++];
        v->name = get_text(r); v->type = get(r, 4); v->size = get(r, 4);
        if (r->end - r->p < (ptrdiff_t)v->size) { r->bad = 1; v->size = 0; }
        v->data = malloc(v->size + 1); memcpy(v->data, r->p, v->size); r->p += v->size;
    }
    DWORD ns = get(r, 4);
    for (DWORD i = 0; i < ns && !r->bad && depth < 512; i++) insert(k, read_key(r, depth + 1));
    return k;
}
typedef struct Writer { uint8_t *b; size_t n, cap; } Writer;
static void put(Writer *w, const void *p, size_t n) {
    if (w->n + n > w->cap) { w->cap = (w->n + n) * 2; w->b = realloc(w->b, w->cap); }
    memcpy(w->b + w->n, p, n); w->n += n;
}
static void put_int(Writer *w, uint64_t v, int n) { uint8_t b[8]; for (int i = 0; i < n; i++) b[i] = v >> 8 * i; put(w, b, n); }
static void put_text(Writer *w, const WCHAR *s) {
    size_t n = wlen(s); put_int(w, n, 2);
    for (size_t i = 0; i < n; i++) put_int(w, s[i], 2);
}
static void write_key(Writer *w, Key *k) {
    put_text(w, k->name); put_text(w, k->class); put_int(w, (uint64_t)k->written, 8); put_int(w, k->volatile_, 1);
    put_int(w, k->nvalues, 4);
    for (DWORD i = 0; i < k->nvalues; i++) {
        put_text(w, k->values[i].name); put_int(w, k->values[i].type, 4); put_int(w, k->values[i].size, 4);
        put(w, k->values[i].data, k->values[i].size);
    }
    put_int(w, k->nsubs, 4);
    for (DWORD i = 0; i < k->nsubs; i++) write_key(w, k->subs[i]);
}

/* A machine hive made anew holds the keys the predefined handles stand for. */
static Key *fresh(int h) {
    Key *k = new_key(u"", 0);
    int made = 0;
    if (h == MACHINE) {
        walk(k, u"SOFTWARE\\Classes", 1, &made, NULL);
        walk(k, u"SYSTEM\\CurrentControlSet\\Hardware Profiles\\Current", 1, &made, NULL);
    }
    return k;
}

/* Makes the hive's tree the file's, reading the file again when another process changed it. */
static int load(int h) {
    char path[4200]; struct stat st;
    find_root(); file_of(h, path, sizeof path);
    if (stat(path, &st) != 0) {
        if (!hives[h].root || hives[h].seen.st_ino) {
            if (hives[h].root) free_key(hives[h].root);
            hives[h].root = fresh(h); memset(&hives[h].seen, 0, sizeof hives[h].seen);
        }
        return OK;
    }
    Hive *v = &hives[h];
    if (v->root && v->seen.st_ino == st.st_ino && v->seen.st_size == st.st_size
        && v->seen.st_mtim.tv_sec == st.st_mtim.tv_sec && v->seen.st_mtim.tv_nsec == st.st_mtim.tv_nsec) return OK;
    FILE *f = fopen(path, "rb");
    if (!f) return errno == EACCES ? DENIED : IO_FAILED;
    uint8_t *b = malloc(st.st_size + 1);
    size_t n = fread(b, 1, st.st_size, f);
    fclose(f);
    Reader r = { b, b + n, 0 };
    Key *k = n >= 4 && !memcmp(b, "WRH1", 4) ? (r.p += 4, read_key(&r, 0)) : NULL;
    free(b);
    if (!k || r.bad) { if (k) free_key(k); return BAD_DB; }
    if (v->root) free_key(v->root);
    v->root = k; v->seen = st;
    return OK;
}
static int save(int h) {
    char path[4200], temp[4300]; struct stat st;
    mkdir(root, 0755);
    file_of(h, path, sizeof path); snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    Writer w = { 0 };
    put(&w, "WRH1", 4); write_key(&w, hives[h].root);
    FILE *f = fopen(temp, "wb");
    int ok = f && fwrite(w.b, 1, w.n, f) == w.n;
    if (f && fclose(f) != 0) ok = 0;
    free(w.b);
    if (!ok || rename(temp, path) != 0) { int e = errno; unlink(temp); return e == EACCES || e == EPERM || e == EROFS ? DENIED : IO_FAILED; }
    if (stat(path, &st) == 0) hives[h].seen = st;
    return OK;
}
/* Whether this process may change the hive: the machine's only as root, and only a file it may write. */
static int may_write(int h) {
    char path[4200];
    find_root(); file_of(h, path, sizeof path);
    if (hives[h].machine && geteuid() != 0) return 0;
    return access(path, W_OK) == 0 || (errno == ENOENT && (access(root, W_OK) == 0 || errno == ENOENT));
}

/* ---- Handles ---- */

static int predefined(HKEY key, int *hive, const WCHAR **path) {
    uint64_t v = (uint64_t)key;
    if ((v >> 32 != 0 && v >> 32 != 0xFFFFFFFFu) || (uint32_t)v < 0x80000000u || (uint32_t)v > 0x80000005u) return 0;
    switch ((uint32_t)v & 7) {
        case 0: *hive = MACHINE; *path = u"SOFTWARE\\Classes"; return 1;
        case 1: *hive = CURRENT_USER; *path = u""; return 1;
        case 2: *hive = MACHINE; *path = u""; return 1;
        case 3: *hive = USERS; *path = u""; return 1;
        case 5: *hive = MACHINE; *path = u"SYSTEM\\CurrentControlSet\\Hardware Profiles\\Current"; return 1;
    }
    return 0;
}
static Handle *handle_of(HKEY key) {
    uintptr_t i = (uintptr_t)key / 4;
    return (uintptr_t)key % 4 == 0 && i >= 1 && i <= nhandles ? handles[i - 1] : NULL;
}
/* The key a handle stands for, loaded; the error when there is none. */
typedef struct Open { int hive; const WCHAR *path; DWORD access; Key *key; } Open;
static int resolve(HKEY key, Open *o) {
    Handle *h;
    if (predefined(key, &o->hive, &o->path)) o->access = MAXIMUM_ALLOWED | WRITES | QUERY_VALUE | ENUMERATE_SUB_KEYS;
    else if ((h = handle_of(key))) { o->hive = h->hive; o->path = h->path; o->access = h->access; }
    else return BAD_HANDLE;
    int e = load(o->hive);
    if (e) return e;
    int made = 0;
    o->key = walk(hives[o->hive].root, o->path, 0, &made, NULL);
    return o->key ? OK : KEY_DELETED;
}
/* The key a handle stands for, where the handle was opened with the right to read it so. */
static int reading(HKEY key, Open *o, DWORD right) {
    int e = resolve(key, o);
    return e ? e : o->access & (right | MAXIMUM_ALLOWED) ? OK : DENIED;
}
static HKEY new_handle(int hive, WCHAR *path, DWORD access) {
    Handle *h = malloc(sizeof *h);
    h->hive = hive; h->path = path; h->access = access;
    size_t i = 0;
    while (i < nhandles && handles[i]) i++;
    if (i == nhandles) { handles = realloc(handles, ++nhandles * sizeof *handles); }
    handles[i] = h;
    return (HKEY)((i + 1) * 4);
}
static int writes_refused(Open *o, DWORD right) { return !(o->access & (right | MAXIMUM_ALLOWED)) || !may_write(o->hive); }

/* A change to a hive: under the folder's lock, on the tree as the file has it now, then written back. */
typedef struct Change { int fd; } Change;
static int begin(Open *o, HKEY key, DWORD right, Change *c) {
    find_root(); mkdir(root, 0755);
    char path[4200]; snprintf(path, sizeof path, "%s/lock", root);
    c->fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0644);
    if (c->fd < 0) c->fd = open(path, O_RDONLY | O_CLOEXEC);
    if (c->fd >= 0) flock(c->fd, LOCK_EX);
    int e = resolve(key, o);
    if (!e && writes_refused(o, right)) e = DENIED;
    if (e && c->fd >= 0) { close(c->fd); c->fd = -1; }
    return e;
}
static int end(Open *o, Change *c, int e) {
    if (!e) e = save(o->hive);
    if (e) { memset(&hives[o->hive].seen, 0xFF, sizeof hives[o->hive].seen); load(o->hive); }
    if (c->fd >= 0) close(c->fd);
    return e;
}

#define ENTER pthread_mutex_lock(&lock); int error_
#define LEAVE(e) do { error_ = (e); pthread_mutex_unlock(&lock); return error_; } while (0)

/* ---- advapi32 ---- */

EXPORT LONG RegCloseKey(HKEY key) {
    ENTER; int h; const WCHAR *p;
    if (predefined(key, &h, &p)) LEAVE(OK);
    Handle *o = handle_of(key);
    if (!o) LEAVE(BAD_HANDLE);
    handles[(uintptr_t)key / 4 - 1] = NULL; free(o->path); free(o);
    LEAVE(OK);
}

EXPORT LONG RegOpenKeyExW(HKEY key, const WCHAR *sub, DWORD options, DWORD access, HKEY *result) {
    ENTER; Open o; (void)options;
    *result = 0;
    int e = resolve(key, &o);
    if (e) LEAVE(e);
    WCHAR *spelled = wdup(o.path); int made = 0;
    if (!walk(o.key, sub, 0, &made, &spelled)) { free(spelled); LEAVE(NOT_FOUND); }
    if ((access & WRITES) && !may_write(o.hive)) { free(spelled); LEAVE(DENIED); }
    *result = new_handle(o.hive, spelled, access);
    LEAVE(OK);
}

EXPORT LONG RegCreateKeyExW(HKEY key, const WCHAR *sub, DWORD reserved, const WCHAR *class, DWORD options, DWORD access,
                            void *security, HKEY *result, DWORD *disposition) {
    ENTER; Open o; Change c; (void)reserved; (void)security;
    *result = 0;
    int e = resolve(key, &o), made = 0;
    if (e) LEAVE(e);
    WCHAR *spelled = wdup(o.path);
    Key *k = walk(o.key, sub, 0, &made, &spelled);
    if (k) {
        if ((access & WRITES) && !may_write(o.hive)) { free(spelled); LEAVE(DENIED); }
        if (disposition) *disposition = 2;
        *result = new_handle(o.hive, spelled, access);
        LEAVE(OK);
    }
    free(spelled);
    for (const WCHAR *p = sub, *s = sub; ; p++)
        if (!*p || *p == '\\') { if (p - s > 255) LEAVE(BAD_PARAMETER); if (!*p) break; s = p + 1; }
    if ((e = begin(&o, key, CREATE_SUB_KEY, &c))) LEAVE(e);
    /* Under a volatile key only volatile keys may be made. */
    Key *deepest = o.key;
    for (const WCHAR *p = sub; deepest; ) {
        const WCHAR *end_ = p; while (*end_ && *end_ != '\\') end_++;
        Key *next = end_ > p ? child(deepest, p, end_ - p) : deepest;
        if (!next || !*end_) break;
        deepest = next; p = end_ + 1;
    }
    if (deepest && deepest->volatile_ && !(options & 1)) LEAVE(end(&o, &c, MUST_BE_VOLATILE));
    spelled = wdup(o.path);
    k = walk(o.key, sub, (options & 1) ? 2 : 1, &made, &spelled);
    if (class && *class) { free(k->class); k->class = wdup(class); }
    if ((e = end(&o, &c, OK))) { free(spelled); LEAVE(e); }
    if (disposition) *disposition = made ? 1 : 2;
    *result = new_handle(o.hive, spelled, access);
    LEAVE(OK);
}

/* Copies a name into a caller's buffer of *length characters (its terminator included); the length
 * becomes the name's, without it. */
static int give_name(const WCHAR *name, WCHAR *buffer, DWORD *length) {
    size_t n = wlen(name);
    if (!buffer || !length || *length < n + 1) return MORE_DATA;
    memcpy(buffer, name, n * 2); buffer[n] = 0; *length = n;
    return OK;
}
/* Copies data into a caller's buffer of *size bytes; the size becomes the data's. */
static int give_data(const Value *v, uint8_t *data, DWORD *size) {
    if (!size) return data ? BAD_PARAMETER : OK;
    int e = data && *size < v->size ? MORE_DATA : OK;
    if (data && !e) memcpy(data, v->data, v->size);
    *size = v->size;
    return e;
}

EXPORT LONG RegQueryInfoKeyW(HKEY key, WCHAR *class, DWORD *classLength, DWORD *reserved, DWORD *subKeys,
                             DWORD *maxSubKeyLength, DWORD *maxClassLength, DWORD *values, DWORD *maxValueNameLength,
                             DWORD *maxValueLength, DWORD *securityLength, int64_t *lastWritten) {
    ENTER; Open o; (void)reserved;
    int e = reading(key, &o, QUERY_VALUE);
    if (e) LEAVE(e);
    Key *k = o.key;
    if (class && (e = give_name(k->class, class, classLength))) { *classLength = wlen(k->class); LEAVE(e); }
    if (!class && classLength) *classLength = wlen(k->class);
    DWORD maxSub = 0, maxClass = 0, maxName = 0, maxData = 0;
    for (DWORD i = 0; i < k->nsubs; i++) {
        if (wlen(k->subs[i]->name) > maxSub) maxSub = wlen(k->subs[i]->name);
        if (wlen(k->subs[i]->class) > maxClass) maxClass = wlen(k->subs[i]->class);
    }
    for (DWORD i = 0; i < k->nvalues; i++) {
        if (wlen(k->values[i].name) > maxName) maxName = wlen(k->values[i].name);
        if (k->values[i].size > maxData) maxData = k->values[i].size;
    }
    if (subKeys) *subKeys = k->nsubs;
    if (maxSubKeyLength) *maxSubKeyLength = maxSub;
    if (maxClassLength) *maxClassLength = maxClass;
    if (values) *values = k->nvalues;
    if (maxValueNameLength) *maxValueNameLength = maxName;
    if (maxValueLength) *maxValueLength = maxData;
    if (securityLength) *securityLength = 0;
    if (lastWritten) *lastWritten = k->written;
    LEAVE(OK);
}

EXPORT LONG RegEnumKeyExW(HKEY key, DWORD index, WCHAR *name, DWORD *nameLength, DWORD *reserved, WCHAR *class,
                          DWORD *classLength, int64_t *lastWritten) {
    ENTER; Open o; (void)reserved;
    int e = reading(key, &o, ENUMERATE_SUB_KEYS);
    if (e) LEAVE(e);
    if (index >= o.key->nsubs) LEAVE(NO_MORE_ITEMS);
    Key *sub = o.key->subs[index];
    if ((e = give_name(sub->name, name, nameLength))) LEAVE(e);
    if (class && (e = give_name(sub->class, class, classLength))) LEAVE(e);
    if (lastWritten) *lastWritten = sub->written;
    LEAVE(OK);
}

EXPORT LONG RegEnumValueW(HKEY key, DWORD index, WCHAR *name, DWORD *nameLength, DWORD *reserved, DWORD *type,
                          uint8_t *data, DWORD *dataLength) {
    ENTER; Open o; (void)reserved;
    int e = reading(key, &o, QUERY_VALUE);
    if (e) LEAVE(e);
    if (index >= o.key->nvalues) LEAVE(NO_MORE_ITEMS);
    Value *v = &o.key->values[index];
    if ((e = give_name(v->name, name, nameLength))) LEAVE(e);
    if (type) *type = v->type;
    LEAVE(give_data(v, data, dataLength));
}

EXPORT LONG RegQueryValueExW(HKEY key, const WCHAR *name, DWORD *reserved, DWORD *type, uint8_t *data, DWORD *dataLength) {
    ENTER; Open o; (void)reserved;
    int e = reading(key, &o, QUERY_VALUE);
    if (e) LEAVE(e);
    Value *v = value(o.key, name);
    if (!v) LEAVE(NOT_FOUND);
    if (type) *type = v->type;
    LEAVE(give_data(v, data, dataLength));
}

/* Sets a value, by a name of n characters, to a type and bytes as given. */
static int set_value(HKEY key, const WCHAR *name, size_t n, DWORD type, const uint8_t *data, DWORD size) {
    Open o; Change c;
    if (n > 16383) return BAD_PARAMETER;
    int e = begin(&o, key, SET_VALUE, &c);
    if (e) return e;
    WCHAR *named = wdupn(name ? name : (const WCHAR *)u"", name ? n : 0);
    Value *v = value(o.key, named);
    if (v) { free(named); free(v->data); }
    else {
        o.key->values = realloc(o.key->values, (o.key->nvalues + 1) * sizeof *o.key->values);
        v = &o.key->values[o.key->nvalues++];
        v->name = named;
    }
    v->type = type; v->size = size; v->data = malloc(size + 1);
    if (size) memcpy(v->data, data, size);
    o.key->written = now();
    return end(&o, &c, OK);
}

EXPORT LONG RegSetValueExW(HKEY key, const WCHAR *name, DWORD reserved, DWORD type, const uint8_t *data, DWORD size) {
    ENTER; (void)reserved;
    if (!data && size) LEAVE(BAD_PARAMETER);
    LEAVE(set_value(key, name, wlen(name), type, data, size));
}

EXPORT LONG RegDeleteValueW(HKEY key, const WCHAR *name) {
    ENTER; Open o; Change c;
    int e = begin(&o, key, SET_VALUE, &c);
    if (e) LEAVE(e);
    Value *v = value(o.key, name);
    if (!v) LEAVE(end(&o, &c, NOT_FOUND));
    free(v->name); free(v->data);
    DWORD i = v - o.key->values;
    memmove(v, v + 1, (--o.key->nvalues - i) * sizeof *v);
    o.key->written = now();
    LEAVE(end(&o, &c, OK));
}

/* RegDeleteTreeW: with a subkey, that key and all in it; without, all in the key, which stays. */
EXPORT LONG RegDeleteTreeW(HKEY key, const WCHAR *sub) {
    ENTER; Open o; Change c;
    int e = begin(&o, key, DELETE | SET_VALUE, &c), made = 0;
    if (e) LEAVE(e);
    Key *k = walk(o.key, sub, 0, &made, NULL);
    if (!k) LEAVE(end(&o, &c, NOT_FOUND));
    if (sub && *sub && k != o.key) {
        /* Detached from the key it is directly under: the path's last name. */
        const WCHAR *last = sub + wlen(sub);
        while (last > sub && last[-1] == '\\') last--;
        const WCHAR *stop = last;
        while (last > sub && last[-1] != '\\') last--;
        WCHAR *up = wdupn(sub, last > sub ? last - sub - 1 : 0);
        Key *parent = walk(o.key, up, 0, &made, NULL);
        free(up);
        int f; DWORD i = place(parent, last, stop - last, &f);
        free_key(detach(parent, i));
        parent->written = now();
    } else {
        for (DWORD i = 0; i < k->nsubs; i++) free_key(k->subs[i]);
        for (DWORD i = 0; i < k->nvalues; i++) { free(k->values[i].name); free(k->values[i].data); }
        k->nsubs = k->nvalues = 0; k->written = now();
    }
    LEAVE(end(&o, &c, OK));
}

/* RegDeleteKeyExW: one key that holds no keys. */
EXPORT LONG RegDeleteKeyExW(HKEY key, const WCHAR *sub, DWORD access, DWORD reserved) {
    ENTER; Open o; Change c; (void)access; (void)reserved;
    int e = begin(&o, key, DELETE, &c), made = 0;
    if (e) LEAVE(e);
    const WCHAR *last = sub ? sub + wlen(sub) : (const WCHAR *)u"";
    const WCHAR *stop = last;
    while (last > sub && last[-1] != '\\') last--;
    WCHAR *up = wdupn(sub, last > sub ? last - sub - 1 : 0);
    Key *parent = walk(o.key, up, 0, &made, NULL);
    free(up);
    int f = 0; DWORD i = parent && stop > last ? place(parent, last, stop - last, &f) : 0;
    if (!f) LEAVE(end(&o, &c, NOT_FOUND));
    if (parent->subs[i]->nsubs) LEAVE(end(&o, &c, DENIED));
    free_key(detach(parent, i));
    parent->written = now();
    LEAVE(end(&o, &c, OK));
}

/* RegRenameKey: the subkey (or, without one, the key itself) takes a new name under the same parent. */
EXPORT LONG RegRenameKey(HKEY key, const WCHAR *sub, const WCHAR *newName) {
    ENTER; Open o; Change c;
    size_t n = wlen(newName);
    if (!n || n > 255) LEAVE(BAD_PARAMETER);
    for (size_t i = 0; i < n; i++) if (newName[i] == '\\') LEAVE(BAD_PARAMETER);
    int e = begin(&o, key, SET_VALUE | CREATE_SUB_KEY, &c), made = 0;
    if (e) LEAVE(e);
    /* The parent and the name: of the subkey's path, or of the handle's own. */
    const WCHAR *path = sub && *sub ? sub : o.path;
    Key *from = sub && *sub ? o.key : hives[o.hive].root;
    const WCHAR *last = path + wlen(path), *stop = last;
    while (last > path && last[-1] != '\\') last--;
    if (stop == last) LEAVE(end(&o, &c, DENIED));
    WCHAR *up = wdupn(path, last > path ? last - path - 1 : 0);
    Key *parent = walk(from, up, 0, &made, NULL);
    free(up);
    int f = 0; DWORD i = parent ? place(parent, last, stop - last, &f) : 0;
    if (!f) LEAVE(end(&o, &c, NOT_FOUND));
    Key *k = parent->subs[i], *clash = child(parent, newName, n);
    if (clash && clash != k) LEAVE(end(&o, &c, EXISTS));
    detach(parent, i);
    free(k->name); k->name = wdupn(newName, n);
    insert(parent, k);
    parent->written = now();
    LEAVE(end(&o, &c, OK));
}

/* ---- ntdll ---- */

typedef struct UnicodeString { uint16_t Length, MaximumLength; WCHAR *Buffer; } UnicodeString;

/* NtQueryKey: only KeyNameInformation (3), the key's name in the kernel's namespace. The current user's
 * hive stands at \REGISTRY\USER\S-1-22-1-<uid>, the SID Windows gives a Unix user. */
EXPORT LONG NtQueryKey(HKEY key, int informationClass, uint8_t *information, DWORD length, DWORD *resultLength) {
    ENTER; Open o;
    if (informationClass != 3) LEAVE(STATUS_INVALID_INFO_CLASS);
    int e = resolve(key, &o);
    if (e) LEAVE(e == KEY_DELETED ? STATUS_KEY_DELETED : STATUS_INVALID_HANDLE);
    char top[64];
    if (o.hive == MACHINE) snprintf(top, sizeof top, "\\REGISTRY\\MACHINE");
    else if (o.hive == USERS) snprintf(top, sizeof top, "\\REGISTRY\\USER");
    else snprintf(top, sizeof top, "\\REGISTRY\\USER\\S-1-22-1-%u", (unsigned)geteuid());
    size_t tn = strlen(top), pn = wlen(o.path), n = tn + (pn ? pn + 1 : 0);
    WCHAR *name = malloc(n * 2);
    for (size_t i = 0; i < tn; i++) name[i] = top[i];
    if (pn) { name[tn] = '\\'; memcpy(name + tn + 1, o.path, pn * 2); }
    DWORD need = 4 + n * 2;
    if (resultLength) *resultLength = need;
    if (length < 4) { free(name); LEAVE(STATUS_BUFFER_OVERFLOW); }
    uint32_t bytes = n * 2;
    memcpy(information, &bytes, 4);
    memcpy(information + 4, name, (length - 4 < n * 2 ? (length - 4) & ~1u : n * 2));
    free(name);
    LEAVE(length < need ? STATUS_BUFFER_OVERFLOW : 0);
}

/* NtSetValueKey: a value of exactly the type and bytes given. */
EXPORT LONG NtSetValueKey(HKEY key, const UnicodeString *name, DWORD titleIndex, DWORD type, const uint8_t *data, DWORD size) {
    ENTER; (void)titleIndex;
    int e = set_value(key, name ? name->Buffer : NULL, name ? name->Length / 2 : 0, type, data, size);
    LEAVE(e == OK ? 0 : e == DENIED ? STATUS_ACCESS_DENIED : e == BAD_HANDLE ? STATUS_INVALID_HANDLE
                  : e == KEY_DELETED ? STATUS_KEY_DELETED : STATUS_UNSUCCESSFUL);
}

/* ---- shlwapi ---- */

/* A string of a PE file's string table (RT_STRING): blocks of 16, each string its length then its text. */
static int pe_string(const uint8_t *b, size_t n, unsigned id, WCHAR *out, DWORD max) {
#define U16(o) ((o) + 2 <= n ? (uint32_t)(b[o] | b[(o) + 1] << 8) : 0)
#define U32(o) ((o) + 4 <= n ? (uint32_t)(b[o] | b[(o) + 1] << 8 | b[(o) + 2] << 16 | (uint32_t)b[(o) + 3] << 24) : 0)
    size_t pe = U32(0x3C);
    if (U16(0) != 0x5A4D || U32(pe) != 0x4550) return 0;
    size_t opt = pe + 24, sections = opt + U16(pe + 20);
    size_t dirs = opt + (U16(opt) == 0x20B ? 112 : 96);
    uint32_t rva = U32(dirs + 2 * 8), base = 0;
    /* A relative address, as an offset in the file, by the section that holds it. */
    size_t file = 0;
    for (unsigned s = 0; s < U16(pe + 6); s++) {
        size_t h = sections + 40 * s;
        if (rva >= U32(h + 12) && rva < U32(h + 12) + U32(h + 16)) { file = U32(h + 20) + (rva - U32(h + 12)); base = rva; break; }
    }
    if (!file) return 0;
    size_t shift = file - base;
    /* Type 6 (strings), then the block, then the first language. */
    size_t dir = file;
    unsigned wanted[2] = { 6, id / 16 + 1 };
    for (int level = 0; level < 3; level++) {
        unsigned count = U16(dir + 12) + U16(dir + 14);
        size_t found = 0;
        for (unsigned e = 0; e < count; e++) {
            size_t entry = dir + 16 + 8 * e;
            if (level < 2 && U32(entry) != wanted[level]) continue;
            found = U32(entry + 4);
            break;
        }
        if (!found) return 0;
        if (level < 2) { if (!(found & 0x80000000u)) return 0; dir = file + (found & 0x7FFFFFFF); }
        else dir = file + found;
    }
    size_t at = U32(dir) + shift;
    for (unsigned i = 0; i < id % 16; i++) at += 2 + 2 * U16(at);
    unsigned len = U16(at);
    if (!len || at + 2 + 2 * len > n || len + 1 > max) return 0;
    for (unsigned i = 0; i < len; i++) out[i] = U16(at + 2 + 2 * i);
    out[len] = 0;
    return 1;
#undef U16
#undef U32
}

/* SHLoadIndirectString: "@file,-id[;...]" is the string id of the file's string table (variables
 * %NAME% expanded); any other text is itself. */
EXPORT LONG SHLoadIndirectString(const WCHAR *source, WCHAR *out, DWORD max, void **reserved) {
    (void)reserved;
    size_t n = wlen(source);
    if (!source || !out || !max) return (LONG)0x80070057;
    if (source[0] != '@') {
        if (n + 1 > max) return (LONG)0x8007007A;
        memcpy(out, source, (n + 1) * 2);
        return 0;
    }
    char text[8192], path[8192];
    utf8_of(source + 1, n - 1, text, sizeof text);
    char *semicolon = strchr(text, ';'); if (semicolon) *semicolon = 0;
    char *comma = strrchr(text, ',');
    if (!comma || comma[1] != '-') return (LONG)0x80004005;
    unsigned id = strtoul(comma + 2, NULL, 10);
    *comma = 0;
    size_t o = 0;
    for (const char *p = text; *p && o + 1 < sizeof path; p++) {
        const char *close = *p == '%' ? strchr(p + 1, '%') : NULL;
        char name[256];
        if (close && close - p - 1 < (ptrdiff_t)sizeof name) {
            memcpy(name, p + 1, close - p - 1); name[close - p - 1] = 0;
            const char *v = getenv(name);
            if (v) { o += snprintf(path + o, sizeof path - o, "%s", v); p = close; continue; }
        }
        path[o++] = *p == '\\' ? '/' : *p;
    }
    path[o < sizeof path ? o : sizeof path - 1] = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return (LONG)0x80070002;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    rewind(f);
    uint8_t *b = malloc(length > 0 ? length : 1);
    size_t size = length > 0 ? fread(b, 1, length, f) : 0;
    fclose(f);
    int found = pe_string(b, size, id, out, max);
    free(b);
    return found ? 0 : (LONG)0x80070716;
}

/* ---- kernel32 ---- */

/* GetACP: the Windows ANSI code page of the locale's language (LC_ALL, LC_CTYPE, LANG). */
EXPORT unsigned GetACP(void) {
    static const struct { const char *language; unsigned page; } pages[] = {
        { "ja", 932 }, { "zh_CN", 936 }, { "zh_SG", 936 }, { "zh", 950 }, { "ko", 949 }, { "th", 874 }, { "vi", 1258 },
        { "cs", 1250 }, { "pl", 1250 }, { "hu", 1250 }, { "sk", 1250 }, { "sl", 1250 }, { "hr", 1250 }, { "ro", 1250 },
        { "sq", 1250 }, { "bs", 1250 }, { "ru", 1251 }, { "uk", 1251 }, { "be", 1251 }, { "bg", 1251 }, { "sr", 1251 },
        { "mk", 1251 }, { "el", 1253 }, { "tr", 1254 }, { "az", 1254 }, { "he", 1255 }, { "ar", 1256 }, { "fa", 1256 },
        { "ur", 1256 }, { "lt", 1257 }, { "lv", 1257 }, { "et", 1257 },
    };
    const char *locale = getenv("LC_ALL");
    if (!locale || !*locale) locale = getenv("LC_CTYPE");
    if (!locale || !*locale) locale = getenv("LANG");
    for (size_t i = 0; locale && i < sizeof pages / sizeof *pages; i++)
        if (!strncmp(locale, pages[i].language, strlen(pages[i].language))
            && !(locale[strlen(pages[i].language)] >= 'a' && locale[strlen(pages[i].language)] <= 'z'))
            return pages[i].page;
    return 1252;
}

/* QueryDosDeviceW: this system names no devices by drive letters, so there is none to tell. */
EXPORT DWORD QueryDosDeviceW(const WCHAR *device, WCHAR *target, DWORD max) {
    if (!device && target && max >= 2) { target[0] = target[1] = 0; return 2; }
    errno = ENOENT;
    return 0;
}
