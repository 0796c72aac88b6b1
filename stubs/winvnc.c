/*
 * Stand-in for the VNC server winvnc.exe, so that QuickCast can start and stop a session on a
 * machine without one. Built with gcc as winvnc.exe, its process is named winvnc as on Windows.
 *
 *   winvnc.exe ARGS...   appends the argument line to winvnc.log beside itself and stays running
 *   winvnc.exe -kill     ends the running stand-in (its pid is kept in winvnc.pid beside itself)
 *
 * It serves no screen and opens no connection.
 */
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

static char folder[PATH_MAX];
static char path[PATH_MAX + 16];

/* The path of a file beside this program. */
static const char *beside(const char *name)
{
    snprintf(path, sizeof path, "%s/%s", folder, name);
    return path;
}

int main(int argc, char **argv)
{
    ssize_t n = readlink("/proc/self/exe", folder, sizeof folder - 1);
    char *slash;
    FILE *file;
    int pid = 0, i;

    if (n < 0) return 1;
    folder[n] = '\0';
    slash = strrchr(folder, '/');
    if (slash) *slash = '\0';

    if (argc == 2 && strcmp(argv[1], "-kill") == 0) {
        file = fopen(beside("winvnc.pid"), "r");
        if (!file) return 1;
        if (fscanf(file, "%d", &pid) != 1) pid = 0;
        fclose(file);
        if (pid <= 0 || kill(pid, SIGTERM) != 0) return 1;
        return unlink(beside("winvnc.pid")) != 0;
    }

    file = fopen(beside("winvnc.log"), "a");
    if (!file) return 1;
    for (i = 1; i < argc; i++) fprintf(file, i > 1 ? " %s" : "%s", argv[i]);
    fputc('\n', file);
    fclose(file);

    file = fopen(beside("winvnc.pid"), "w");
    if (!file) return 1;
    fprintf(file, "%d\n", (int)getpid());
    fclose(file);

    for (;;) pause();
}
