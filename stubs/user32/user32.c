/* Stands in for Windows' user32.dll (STANDINS.md section 5): registered window messages.
 * RegisterWindowMessageW gives every process the same number for a name (a hash, 0xC000-0xFFFF);
 * PostMessageW(HWND_BROADCAST, ...) sends a datagram to each process's socket in /tmp/user32.<uid>.<session>/
 * (removing stale ones); GetMessageW binds this process's socket there and blocks until one arrives. As on
 * Windows (one desktop) and as .NET's named mutex, a broadcast reaches the processes of the same session. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define HWND_BROADCAST ((uintptr_t)0xFFFF)

typedef struct { void *hwnd; uint32_t message; uint64_t wParam, lParam; uint32_t time; int32_t x, y; uint32_t lPrivate; } MSG; /* Win64 layout, 48 bytes */
typedef struct { uint32_t message; uint64_t wParam, lParam; } packet;

static int sock = -1;
static struct sockaddr_un self;

static void folder(char *buf, size_t n)
{
    snprintf(buf, n, "/tmp/user32.%u.%d", (unsigned)getuid(), (int)getsid(0));
    mkdir(buf, 0700);
}

static void unlink_self(void) { unlink(self.sun_path); }

uint32_t RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u; /* FNV-1a over the UTF-16 code units */
    for (; name && *name; name++) h = (h ^ *name) * 16777619u;
    return 0xC000 + h % 0x4000;
}

int PostMessageW(uintptr_t hwnd, uint32_t msg, uint64_t wParam, uint64_t lParam)
{
    if (hwnd != HWND_BROADCAST) return 0; /* only broadcasts are posted by the program */
    packet p = { msg, wParam, lParam };
    struct sockaddr_un to = { .sun_family = AF_UNIX };
    char dir[64];
    folder(dir, sizeof dir);
    DIR *d = opendir(dir);
    if (!d) return 0;
    int s = socket(AF_UNIX, SOCK_DGRAM, 0);
    struct dirent *e;
    while (s >= 0 && (e = readdir(d))) {
        if (e->d_name[0] == '.') continue;
        if ((size_t)snprintf(to.sun_path, sizeof to.sun_path, "%s/%.40s", dir, e->d_name) >= sizeof to.sun_path) continue;
        if (sendto(s, &p, sizeof p, MSG_DONTWAIT, (struct sockaddr *)&to, sizeof to) < 0 && errno == ECONNREFUSED)
            unlink(to.sun_path); /* nobody listens there any more */
    }
    closedir(d);
    if (s >= 0) close(s);
    return s >= 0;
}

int GetMessageW(MSG *m, uintptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd;
    if (sock < 0) {
        char dir[64];
        folder(dir, sizeof dir);
        self.sun_family = AF_UNIX;
        snprintf(self.sun_path, sizeof self.sun_path, "%s/%d", dir, (int)getpid());
        unlink(self.sun_path);
        int s = socket(AF_UNIX, SOCK_DGRAM, 0);
        if (s < 0 || bind(s, (struct sockaddr *)&self, sizeof self) < 0) { if (s >= 0) close(s); return -1; }
        sock = s;
        atexit(unlink_self);
    }
    packet p;
    for (;;) {
        ssize_t n = recv(sock, &p, sizeof p, 0);
        if (n < 0 && errno == EINTR) continue;
        if (n != sizeof p) return -1;
        if ((min || max) && (p.message < min || p.message > max)) continue;
        memset(m, 0, sizeof *m);
        m->message = p.message;
        m->wParam = p.wParam;
        m->lParam = p.lParam;
        return 1;
    }
}
