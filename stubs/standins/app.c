/*
 * Stand-in for an OblaLor desktop app's exe (OblaLor.exe, OblaLorDocumentSync.exe,
 * OblaLorDocLauncher.exe), native so that its process carries the app's name as a real one
 * does. It notes in started.log beside its folder that it started, then runs until it is
 * closed, for ten minutes at most.
 */
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <libgen.h>

int main(int argc, char **argv)
{
    char path[4096], log[4200];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 1);
    if (length <= 0) return 1;
    path[length] = 0;
    char *exe = strdup(path);
    snprintf(log, sizeof log, "%s/../started.log", dirname(path));
    FILE *file = fopen(log, "a");
    if (file) {
        fprintf(file, "%ld %s\n", (long)time(NULL), basename(exe));
        fclose(file);
    }
    /* A windowed app has no console: let go of whatever output its starter handed on. */
    freopen("/dev/null", "r", stdin);
    freopen("/dev/null", "w", stdout);
    freopen("/dev/null", "w", stderr);
    sleep(600);
    return 0;
}
