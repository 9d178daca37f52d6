/* Stand-in for the vendor's anti-virus engine, wsdk-antivirus.dll (STANDINS.md section 3): every
   export SDKMethods declares (cdecl, UTF-16 strings, one-byte bools, Pack = 1 structs). Scanning
   hands on to Debian's libclamav; quarantine, lists, reports and logs live under
   <LocalApplicationData>/WSDK. Driver, update server and protection services are plain stand-ins. */
#define _GNU_SOURCE
#include <clamav.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <pwd.h>
#include <stdarg.h>
#include <stdatomic.h>
#include <stdbool.h>
#include <stdio.h>
#include <sys/random.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

#define WSDK_VERSION 2561u /* payload manifest 1.9.52: wsdk-antivirus.dll 2.5.6.1 */
enum { STARTED = 1, ENUMERATING, PERFORMING, FINISHED, CANCELLED, FAILED };

#pragma pack(push, 1)
typedef struct {
    void (*exception_callback)(const char16_t *);
    char16_t APIKEY[260], UpdateServerDomain[520];
    int32_t AVLowPriority, AVHeuristicScan;
    uint32_t AVMaxFileSize;
    int32_t AVRealtimeHeuristicScan;
    uint32_t AVRealtimeMaxFileSize;
    char16_t CloudHashDomain[520], CloudHashEndpoint[520], CloudUploadDomain[520], CloudUploadEndpoint[520];
    uint32_t CloudMaxFileSize, CloudMaxHashPerRequest;
    char16_t ProxyHost[520];
    uint32_t ProxyPort;
    char16_t ProxyUsername[520], ProxyPassword[520];
} WSDK_SETTING;
typedef struct {
    char16_t QuarantinePath[520];
    uint32_t Size, Time;
    char16_t MD5[520], Path[520], Detection[520];
} QUARANTINE_ITEM;
#pragma pack(pop)
_Static_assert(sizeof(WSDK_SETTING) == 8880 && sizeof(QUARANTINE_ITEM) == 4168, "SDK struct layout");

typedef void (*status_cb)(int, const char16_t *, int, int, float, int, int, int, int); /* also the update callback */
typedef void (*detect_cb)(const char16_t *, const char16_t *, const char16_t *);
typedef struct { char **v; size_t n, cap; } vec;
struct scan { int type; vec roots, files, white, black, found; status_cb st; detect_cb det; time_t start; uint32_t max; };

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct cl_engine *eng;
static WSDK_SETTING settings;
static status_cb auto_update;
static detect_cb realtime, web;
static atomic_int stop, running;
static pthread_t th;
static bool joinable;

static const char *home(void) {
    const char *h = getenv("HOME");
    return h && *h ? h : getpwuid(getuid())->pw_dir;
}

/* <LocalApplicationData>/rel, as .NET places it: $XDG_DATA_HOME, else $HOME/.local/share. */
static char *lad(char *o, const char *rel) {
    const char *x = getenv("XDG_DATA_HOME");
    if (x && *x == '/') snprintf(o, PATH_MAX, "%s/%s", x, rel);
    else snprintf(o, PATH_MAX, "%s/.local/share/%s", home(), rel);
    return o;
}

static void mkparent(const char *f) {
    char t[PATH_MAX];
    snprintf(t, sizeof t, "%s", f);
    for (char *s = t + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(t, 0755); *s = '/'; }
}

static void wlog(const char *fmt, ...) {
    char p[PATH_MAX], ts[32];
    time_t t = time(NULL);
    struct tm tm;
    va_list a;
    mkparent(lad(p, "WSDK/Logs/w.log"));
    FILE *f = fopen(p, "a");
    if (!f) return;
    strftime(ts, sizeof ts, "%Y-%m-%d %H:%M:%S", localtime_r(&t, &tm));
    fprintf(f, "%s [%d] ", ts, getpid());
    va_start(a, fmt), vfprintf(f, fmt, a), va_end(a);
    fputc('\n', f), fclose(f);
}

static void push(vec *a, char *s) {
    if (a->n == a->cap) a->v = realloc(a->v, (a->cap = a->cap * 2 + 16) * sizeof *a->v);
    a->v[a->n++] = s;
}

static void vfree(vec *a) {
    for (size_t i = 0; i < a->n; i++) free(a->v[i]);
    free(a->v);
    *a = (vec){0};
}

static vec readlines(const char *f, bool empty) {
    vec a = {0};
    char *l = NULL;
    size_t c = 0;
    ssize_t n;
    FILE *h = fopen(f, "r");
    while (h && (n = getline(&l, &c, h)) >= 0) {
        while (n && (l[n - 1] == '\n' || l[n - 1] == '\r')) l[--n] = 0;
        if (n || empty) push(&a, strdup(l));
    }
    if (h) fclose(h);
    return free(l), a;
}

/* A path is listed when it is an entry or lies under one. */
static bool listed(const vec *a, const char *p) {
    for (size_t i = 0; i < a->n; i++) {
        size_t n = strlen(a->v[i]);
        if (!strncmp(p, a->v[i], n) && (!p[n] || p[n] == '/' || a->v[i][n - 1] == '/')) return true;
    }
    return false;
}

/* Moves a file, copying across file systems. */
static bool move(const char *a, const char *b) {
    if (!rename(a, b)) return true;
    if (errno != EXDEV) return false;
    struct stat st;
    char buf[65536];
    ssize_t n = 0;
    int i = open(a, O_RDONLY), o = -1;
    bool ok = i >= 0 && !fstat(i, &st) && (o = open(b, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 07777)) >= 0;
    while (ok && (n = read(i, buf, sizeof buf)) > 0) ok = write(o, buf, n) == n;
    ok = ok && n == 0;
    if (i >= 0) close(i);
    if (o >= 0 && close(o)) ok = false;
    if (!ok && o >= 0) unlink(b);
    return ok && !unlink(a);
}

static void md5hex(const char *f, char out[33]) {
    unsigned n = 0;
    unsigned char *h = NULL;
    int fd = open(f, O_RDONLY);
    if (fd >= 0) { h = cl_hash_file_fd(fd, "md5", &n); close(fd); }
    out[0] = 0;
    for (unsigned i = 0; h && i < n && i < 16; i++) sprintf(out + 2 * i, "%02x", h[i]);
    free(h);
}

/* The client id in the registry stand-in's store, created when none is stored. */
static bool cuid(char *out, size_t n, bool create) {
    char f[PATH_MAX], id[40];
    unsigned char r[16];
    vec a = readlines(lad(f, "Registry/HKEY_LOCAL_MACHINE/SOFTWARE/WSDKGlobalReg/WCUID"), false);
    bool ok = a.n && !strncmp(a.v[0], "sz:", 3) && a.v[0][3];
    if (ok) snprintf(id, sizeof id, "%s", a.v[0] + 3);
    if (!ok && create && getrandom(r, sizeof r, 0) == sizeof r) {
        FILE *h;
        sprintf(id, "%02X%02X%02X%02X-%02X%02X-%02X%02X-%02X%02X-%02X%02X%02X%02X%02X%02X", r[0], r[1], r[2], r[3],
                r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
        mkparent(f);
        if ((h = fopen(f, "w"))) { fprintf(h, "sz:%s", id); ok = !fclose(h); }
    }
    if (ok && out) snprintf(out, n, "%s", id);
    vfree(&a);
    return ok;
}

/* Stops a running scan and waits for its thread. */
static void halt(void) {
    stop = 1;
    if (joinable && !pthread_equal(th, pthread_self())) { pthread_join(th, NULL); joinable = false; }
}

bool wsdk_init(void) {
    static bool clinit;
    char db[PATH_MAX] = ".";
    unsigned sigs = 0;
    cl_error_t r = CL_EOPEN;
    Dl_info d;
    pthread_mutex_lock(&mu);
    halt();
    if (eng) cl_engine_free(eng), eng = NULL;
    if (!clinit) clinit = cl_init(CL_INIT_DEFAULT) == CL_SUCCESS;
    if (dladdr((void *)wsdk_init, &d) && strrchr(d.dli_fname, '/'))
        snprintf(db, sizeof db, "%.*s", (int)(strrchr(d.dli_fname, '/') - d.dli_fname), d.dli_fname);
    strncat(db, "/DefaultDatabases", sizeof db - strlen(db) - 1);
    struct cl_engine *e = clinit ? cl_engine_new() : NULL;
    if (e && (r = cl_load(db, e, &sigs, CL_DB_STDOPT)) == CL_SUCCESS) r = cl_engine_compile(e);
    if (e && r == CL_SUCCESS) eng = e;
    else if (e) cl_engine_free(e);
    pthread_mutex_unlock(&mu);
    bool ok = eng && cuid(NULL, 0, true);
    wlog("wsdk_init: %s, %u signatures: %s", db, sigs, ok ? "ok" : cl_strerror(r));
    return ok;
}

void wsdk_destroy(void) {
    pthread_mutex_lock(&mu);
    halt();
    if (eng) cl_engine_free(eng), eng = NULL;
    pthread_mutex_unlock(&mu);
    wlog("wsdk_destroy");
}

bool wsdk_create_unique_id(void) {
    bool ok = cuid(NULL, 0, true);
    wlog("wsdk_create_unique_id: %s", ok ? "ok" : "failed");
    return ok;
}

bool wsdk_get_unique_id(char16_t *out) {
    char id[40];
    bool ok = out && cuid(id, sizeof id, false);
    if (ok) u16(id, out, strlen(id) + 1);
    wlog("wsdk_get_unique_id: %s", ok ? id : "none");
    return ok;
}

bool wsdk_set_settings(WSDK_SETTING s) {
    pthread_mutex_lock(&mu);
    settings = s;
    pthread_mutex_unlock(&mu);
    wlog("wsdk_set_settings: AVMaxFileSize %u", s.AVMaxFileSize);
    return true;
}

uint32_t wsdk_get_version(void) {
    wlog("wsdk_get_version: %u", WSDK_VERSION);
    return WSDK_VERSION;
}

bool wsdk_is_scan_ready(void) {
    bool ok = eng != NULL;
    wlog("wsdk_is_scan_ready: %d", ok);
    return ok;
}

bool wsdk_update(status_cb cb) {
    int t = (int)time(NULL);
    wlog("wsdk_update: nothing to download");
    if (cb) { cb(STARTED, u"", 0, 0, 0, 0, 0, t, 0); cb(FINISHED, u"", 0, 0, 100, 0, 0, t, (int)time(NULL) - t); }
    return true;
}

bool wsdk_auto_update_enable(status_cb cb, size_t interval) { auto_update = cb; wlog("wsdk_auto_update_enable: %zu", interval); return true; }
bool wsdk_auto_update_disable(void) { auto_update = NULL; wlog("wsdk_auto_update_disable"); return true; }
bool wsdk_enable_realtime(detect_cb cb) { realtime = cb; wlog("wsdk_enable_realtime"); return true; }
bool wsdk_disable_realtime(void) { realtime = NULL; wlog("wsdk_disable_realtime"); return true; }
bool wsdk_enable_web_protection(detect_cb cb) { web = cb; wlog("wsdk_enable_web_protection"); return true; }
bool wsdk_disable_web_protection(void) { web = NULL; wlog("wsdk_disable_web_protection"); return true; }
bool wsdk_install(bool driver) { wlog("wsdk_install: driver %d", driver); return true; }
bool wsdk_uninstall(bool remove_data) { wlog("wsdk_uninstall: %d", remove_data); return true; }

/* ---- scans ---- */

static void status(struct scan *s, int code, const char *f, int total, int done, int clean, int det) {
    char16_t *w = w16(f);
    float pct = code == FINISHED ? 100 : total ? 100.0f * done / total : 0;
    s->st(code, w, total, done, pct, clean, det, (int)s->start, (int)(time(NULL) - s->start));
    free(w);
}

static void walk(struct scan *s, const char *p, const char *own) {
    struct stat st;
    if (stop || lstat(p, &st) || listed(&s->white, p) || !strcmp(p, own)) return;
    if (S_ISREG(st.st_mode) && (!s->max || st.st_size <= s->max)) push(&s->files, strdup(p));
    DIR *d = S_ISDIR(st.st_mode) ? opendir(p) : NULL;
    for (struct dirent *e; d && (e = readdir(d));) {
        char c[PATH_MAX];
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..") &&
            snprintf(c, sizeof c, "%s%s%s", p, p[strlen(p) - 1] == '/' ? "" : "/", e->d_name) < (int)sizeof c)
            walk(s, c, own);
    }
    if (d) closedir(d);
}

static void jstr(FILE *f, const char *s) {
    fputc('"', f);
    for (; *s; s++) {
        unsigned char c = *s;
        if (c == '"' || c == '\\') fprintf(f, "\\%c", c);
        else if (c < 0x20) fprintf(f, "\\u%04x", c);
        else fputc(c, f);
    }
    fputc('"', f);
}

/* A report in the ScanReport model's JSON format, in WSDK/Reports. */
static void report(struct scan *s, int total, int done, int clean, int det) {
    char p[PATH_MAX], dir[PATH_MAX];
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    snprintf(p, sizeof p, "%s/scan-%lld%09ld.json", lad(dir, "WSDK/Reports"), (long long)t.tv_sec, t.tv_nsec);
    mkparent(p);
    FILE *f = fopen(p, "w");
    if (!f) return;
    fprintf(f, "{\"time\":{\"start_time\":%lld,\"finish_time\":%lld,\"duration\":%lld},\"scan_type\":%d,"
               "\"total_files\":%d,\"scanned_files\":%d,\"detection_count\":%d,\"clean_count\":%d,\"detections\":{",
            (long long)s->start, (long long)t.tv_sec, (long long)(t.tv_sec - s->start), s->type, total, done, det, clean);
    for (size_t i = 0; i + 1 < s->found.n; i += 2)
        fputs(i ? "," : "", f), jstr(f, s->found.v[i]), fputc(':', f), jstr(f, s->found.v[i + 1]);
    fputs("}}\n", f), fclose(f);
    wlog("report: %s", p);
}

static void *scan_main(void *arg) {
    struct scan *s = arg;
    struct cl_scan_options o = {.parse = ~0u};
    char own[PATH_MAX], md5[33];
    int done = 0, clean = 0, det = 0, total, code = FAILED;
    bool missing = false;
    s->start = time(NULL);
    status(s, STARTED, "", 0, 0, 0, 0);
    status(s, ENUMERATING, "", 0, 0, 0, 0);
    lad(own, "WSDK");
    for (size_t i = 0; i < s->roots.n; i++) {
        missing |= access(s->roots.v[i], F_OK) != 0;
        walk(s, s->roots.v[i], own);
    }
    total = (int)s->files.n;
    for (size_t i = 0; !missing && !stop && i < s->files.n; i++) {
        const char *f = s->files.v[i], *vir = NULL;
        int r = listed(&s->black, f) ? CL_VIRUS : cl_scanfile(f, &vir, NULL, eng, &o);
        done++;
        if (r == CL_VIRUS) {
            det++;
            vir = vir ? vir : "Blacklisted";
            md5hex(f, md5);
            push(&s->found, strdup(f)), push(&s->found, strdup(vir));
            char16_t *a = w16(f), *b = w16(vir), *c = w16(md5);
            s->det(a, b, c);
            free(a), free(b), free(c);
            wlog("detection: %s %s %s", f, vir, md5);
        } else if (r == CL_CLEAN) clean++;
        status(s, PERFORMING, f, total, done, clean, det);
    }
    if (!missing) { code = stop ? CANCELLED : FINISHED; report(s, total, done, clean, det); }
    wlog("scan %s: %d of %d files, %d detected", code == FINISHED ? "finished" : code == FAILED ? "failed" : "cancelled", done, total, det);
    running = 0;
    status(s, code, "", total, done, clean, det);
    vfree(&s->roots), vfree(&s->files), vfree(&s->white), vfree(&s->black), vfree(&s->found), free(s);
    return NULL;
}

static bool start_scan(int type, vec roots, status_cb st, detect_cb det) {
    char f[PATH_MAX];
    struct scan *s = calloc(1, sizeof *s);
    *s = (struct scan){.type = type, .roots = roots, .st = st, .det = det,
                       .white = readlines(lad(f, "WSDK/whitelist.txt"), false), .black = readlines(lad(f, "WSDK/blacklist.txt"), false)};
    pthread_mutex_lock(&mu);
    bool ok = eng && !running && st && det;
    s->max = settings.AVMaxFileSize;
    if (ok) {
        if (joinable) pthread_join(th, NULL);
        stop = 0; running = 1;
        ok = joinable = !pthread_create(&th, NULL, scan_main, s);
        if (!ok) running = 0;
    }
    pthread_mutex_unlock(&mu);
    wlog("scan %s (%zu paths): %s", type ? "path" : "system", roots.n, ok ? "started" : "refused");
    if (!ok) { vfree(&s->roots), vfree(&s->white), vfree(&s->black); free(s); }
    return ok;
}

bool wsdk_scan_path(const char16_t **paths, uint32_t count, uint32_t cloud, status_cb st, detect_cb det) {
    vec roots = {0};
    for (uint32_t i = 0; paths && i < count; i++) push(&roots, u8(paths[i]));
    return start_scan(1, roots, st, det);
}

bool wsdk_scan_system(uint32_t cloud, status_cb st, detect_cb det) {
    vec roots = {0};
    push(&roots, strdup(home()));
    return start_scan(0, roots, st, det);
}

void wsdk_scan_stop(void) { stop = 1; wlog("wsdk_scan_stop"); }

int wsdk_clean(const char16_t *path) {
    char *p = u8(path);
    int r = unlink(p) == 0; /* CLEAN_SUCCESS or CLEAN_FAILED */
    wlog("wsdk_clean: %s: %d", p, r);
    free(p);
    return r;
}

/* ---- quarantine: <n>.bin holds the file, <n>.inf its path, detection, MD5, size and time ---- */

bool wsdk_add_quarantine(const char16_t *path, const char16_t *detection) {
    char *p = u8(path), *d = u8(detection), q[PATH_MAX], dir[PATH_MAX], md5[33];
    struct stat st;
    struct timespec t;
    FILE *h;
    bool ok = false;
    clock_gettime(CLOCK_REALTIME, &t);
    int n = snprintf(q, sizeof q, "%s/%lld%09ld.inf", lad(dir, "WSDK/Quarantine"), (long long)t.tv_sec, t.tv_nsec);
    if (!stat(p, &st) && S_ISREG(st.st_mode) && (md5hex(p, md5), mkparent(q), h = fopen(q, "w"))) {
        fprintf(h, "%s\n%s\n%s\n%lld\n%lld\n", p, d, md5, (long long)st.st_size, (long long)t.tv_sec);
        memcpy(q + n - 3, "bin", 3);
        ok = !fclose(h) && move(p, q);
        if (!ok) memcpy(q + n - 3, "inf", 3), unlink(q);
    }
    wlog("wsdk_add_quarantine: %s (%s): %s", p, d, ok ? q : "failed");
    free(p), free(d);
    return ok;
}

/* The quarantine path <n>.bin and its record <n>.inf. */
static bool qpaths(const char16_t *path, char *bin, char *inf) {
    char *p = u8(path);
    size_t n = strlen(p);
    snprintf(bin, PATH_MAX, "%s", p), snprintf(inf, PATH_MAX, "%s", p);
    free(p);
    return n > 4 && n < PATH_MAX && !strcmp(inf + n - 4, ".bin") && memcpy(inf + n - 3, "inf", 3);
}

bool wsdk_restore_quarantine(const char16_t *path) {
    char bin[PATH_MAX], inf[PATH_MAX];
    vec a = {0};
    bool ok = qpaths(path, bin, inf) && (a = readlines(inf, true)).n >= 5 && (mkparent(a.v[0]), move(bin, a.v[0]));
    if (ok) unlink(inf);
    wlog("wsdk_restore_quarantine: %s: %s", bin, ok ? a.v[0] : "failed");
    vfree(&a);
    return ok;
}

bool wsdk_remove_quarantine(const char16_t *path) {
    char bin[PATH_MAX], inf[PATH_MAX];
    bool ok = qpaths(path, bin, inf) && !unlink(bin);
    if (ok) unlink(inf);
    wlog("wsdk_remove_quarantine: %s: %s", bin, ok ? "ok" : "failed");
    return ok;
}

bool wsdk_list_quarantines(QUARANTINE_ITEM *buf, size_t *len) {
    char dir[PATH_MAX], f[PATH_MAX + 256];
    size_t n = 0;
    DIR *d = opendir(lad(dir, "WSDK/Quarantine"));
    for (struct dirent *e; len && d && (e = readdir(d)) && (!buf || n < *len);) {
        size_t l = strlen(e->d_name);
        if (l < 5 || strcmp(e->d_name + l - 4, ".inf")) continue;
        snprintf(f, sizeof f, "%s/%s", dir, e->d_name);
        vec a = readlines(f, true);
        if (a.n >= 5 && buf) {
            QUARANTINE_ITEM *q = memset(buf + n, 0, sizeof *buf);
            memcpy(f + strlen(f) - 3, "bin", 3);
            u16(f, q->QuarantinePath, 520), u16(a.v[0], q->Path, 520), u16(a.v[1], q->Detection, 520), u16(a.v[2], q->MD5, 520);
            q->Size = strtoul(a.v[3], NULL, 10), q->Time = strtoul(a.v[4], NULL, 10);
        }
        n += a.n >= 5;
        vfree(&a);
    }
    if (d) closedir(d);
    if (len) *len = n;
    wlog("wsdk_list_quarantines: %zu", n);
    return len != NULL;
}

/* ---- whitelist and blacklist: one path a line ---- */

static bool list_edit(const char *name, const char16_t *path, bool add) {
    char f[PATH_MAX], *p = u8(path);
    vec a = readlines(lad(f, name), false);
    bool found = false, ok = *p;
    FILE *h = NULL;
    mkparent(f);
    if (ok && (h = fopen(f, "w"))) {
        for (size_t i = 0; i < a.n; i++)
            if (strcmp(a.v[i], p)) fprintf(h, "%s\n", a.v[i]);
            else found = true;
        if (add) fprintf(h, "%s\n", p);
    }
    ok = h && !fclose(h) && (add || found);
    wlog("%s %s: %s: %s", add ? "add to" : "remove from", name, p, ok ? "ok" : "failed");
    vfree(&a), free(p);
    return ok;
}

static bool list_out(const char *name, char16_t *buf, size_t *len) {
    char f[PATH_MAX];
    vec a = readlines(lad(f, name), false);
    size_t n = buf && len && a.n > *len ? *len : a.n;
    for (size_t i = 0; buf && i < n; i++) u16(a.v[i], buf + i * 520, 520);
    if (len) *len = n;
    wlog("list %s: %zu", name, n);
    vfree(&a);
    return len != NULL;
}

bool wsdk_add_whitelist(const char16_t *p) { return list_edit("WSDK/whitelist.txt", p, true); }
bool wsdk_remove_whitelist(const char16_t *p) { return list_edit("WSDK/whitelist.txt", p, false); }
bool wsdk_list_whitelists(char16_t *buf, size_t *len) { return list_out("WSDK/whitelist.txt", buf, len); }
bool wsdk_add_blacklist(const char16_t *p) { return list_edit("WSDK/blacklist.txt", p, true); }
bool wsdk_remove_blacklist(const char16_t *p) { return list_edit("WSDK/blacklist.txt", p, false); }
bool wsdk_list_blacklists(char16_t *buf, size_t *len) { return list_out("WSDK/blacklist.txt", buf, len); }
