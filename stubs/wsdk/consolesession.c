/* Stand-in for ConsoleSession.dll (STANDINS.md section 3): run_process_in_console runs the command
   line with /bin/sh -c in a session of its own, does not wait for it, and says whether it started. */
#define _GNU_SOURCE
#include <pthread.h>
#include <spawn.h>
#include <sys/wait.h>
#include "utf16.h"

extern char **environ;

static void *reap(void *pid) {
    waitpid((pid_t)(intptr_t)pid, NULL, 0);
    return NULL;
}

int run_process_in_console(const char16_t *cmd) {
    char *c = u8(cmd), *argv[] = {"sh", "-c", c, NULL};
    pid_t pid;
    pthread_t t;
    posix_spawnattr_t a;
    posix_spawnattr_init(&a);
    posix_spawnattr_setflags(&a, POSIX_SPAWN_SETSID);
    int ok = cmd && posix_spawn(&pid, "/bin/sh", NULL, &a, argv, environ) == 0;
    posix_spawnattr_destroy(&a);
    if (ok && !pthread_create(&t, NULL, reap, (void *)(intptr_t)pid)) pthread_detach(t);
    free(c);
    return ok;
}
