/*
 * Stand-in for kernel32.dll on Linux, loaded by Mono for ZalneraStation.exe through the dllmap in
 * ZalneraStation.exe.config. It makes the four calls that the station uses to reach the shared
 * page: a handle is a file descriptor that the OBS stand-in created and the station inherited.
 */
#include <stdint.h>
#include <sys/mman.h>
#include <unistd.h>

/* Sizes of the live views, so that UnmapViewOfFile can unmap them. */
static void *views[16];
static size_t sizes[16];

int DuplicateHandle(void *source, intptr_t handle, void *target, intptr_t *copy, unsigned access, int inherit, unsigned options)
{
    *copy = dup((int)handle);
    return *copy >= 0;
}

void *MapViewOfFile(intptr_t handle, unsigned access, unsigned high, unsigned low, size_t size)
{
    /* FILE_MAP_WRITE is 2 and FILE_MAP_READ is 4. */
    int protection = (access & 4 ? PROT_READ : 0) | (access & 2 ? PROT_READ | PROT_WRITE : 0);
    void *view = mmap(0, size, protection, MAP_SHARED, (int)handle, ((off_t)high << 32) | low);
    if (view == MAP_FAILED) return 0;
    for (int i = 0; i < 16; i++)
        if (!views[i]) { views[i] = view; sizes[i] = size; break; }
    return view;
}

int UnmapViewOfFile(void *view)
{
    for (int i = 0; i < 16; i++)
        if (views[i] == view) { views[i] = 0; return munmap(view, sizes[i]) == 0; }
    return 0;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
