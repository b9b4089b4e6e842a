/*
 * Stand-in for OBS with the Zalnera plug-in's side of the shared page: it creates the 4096-byte
 * page, writes the config, starts the station with its own process id and the page's handle (a
 * file descriptor that the station inherits), and takes commands on standard input:
 *   show | ack | exit | config TEXT | quit
 * Each status code that the station writes at offset 8 is printed as "status N".
 * Usage: obs64 ZalneraStation.exe [CONFIG]
 */
#define _GNU_SOURCE
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/wait.h>
#include <unistd.h>

static volatile int *page;

/* The version at offset 0 is odd while the string at offset 12 is being written. */
static void configure(const char *text)
{
    page[0]++;
    __sync_synchronize();
    memset((char *)page + 12, 0, 256);
    strncpy((char *)page + 12, text, 255);
    __sync_synchronize();
    page[0]++;
}

int main(int argc, char **argv)
{
    if (argc < 2)
    {
        fprintf(stderr, "usage: obs64 ZalneraStation.exe [CONFIG]\n");
        return 2;
    }
    int fd = memfd_create("zalnera-page", 0);
    if (fd < 0 || ftruncate(fd, 4096) != 0) return perror("page"), 1;
    page = mmap(0, 4096, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    if (page == MAP_FAILED) return perror("mmap"), 1;
    configure(argc > 2 ? argv[2] : "");
    setvbuf(stdout, 0, _IOLBF, 0);

    pid_t station = fork();
    if (station == 0)
    {
        char pid[16], handle[16];
        snprintf(pid, sizeof pid, "%d", (int)getppid());
        snprintf(handle, sizeof handle, "%d", fd);
        execlp("mono", "mono", argv[1], pid, handle, (char *)0);
        perror("mono");
        _exit(127);
    }
    printf("station %d started, page handle %d\n", (int)station, fd);

    int status = -1;
    char line[512];
    for (;;)
    {
        int code;
        if (waitpid(station, &code, WNOHANG) == station)
        {
            printf("station exited %d\n", WIFEXITED(code) ? WEXITSTATUS(code) : -1);
            return 0;
        }
        if (page[2] != status) printf("status %d\n", status = page[2]);
        struct pollfd input = { 0, POLLIN, 0 };
        if (poll(&input, 1, 200) <= 0) continue;
        if (!fgets(line, sizeof line, stdin)) break;
        line[strcspn(line, "\r\n")] = 0;
        if (!strcmp(line, "show")) page[1] = 1;
        else if (!strcmp(line, "ack")) page[1] = 2;
        else if (!strcmp(line, "exit")) page[1] = -1;
        else if (!strncmp(line, "config ", 7)) configure(line + 7);
        else if (!strcmp(line, "quit")) break;
        else printf("commands: show | ack | exit | config TEXT | quit\n");
    }
    /* OBS itself goes away; the station sees it has exited and closes. */
    printf("obs64 exits\n");
    return 0;
}
