/*
 * Stand-in for the Win32 kernel32 file calls the programs make through P/Invoke (TubeInterop.Kernel32),
 * so their own interop code runs unchanged on this machine. A Win32 file handle is a POSIX file
 * descriptor here; Mono's FileStream handles are descriptors too, so both kinds can be passed in.
 */
#include <fcntl.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* OFSTRUCT as declared by the caller: sizes, error code and a 128-byte path. */
typedef struct {
    unsigned char cBytes;
    unsigned char fFixedDisk;
    unsigned short nErrCode;
    unsigned short Reserved1;
    unsigned short Reserved2;
    char szPathName[128];
} OFSTRUCT;

#define OF_WRITE 0x1
#define OF_READWRITE 0x2

/* Opens an existing file; gives the descriptor, or -1 (HFILE_ERROR) with nErrCode set. */
int OpenFile(const char *name, OFSTRUCT *of, unsigned int style)
{
    int flags = (style & OF_READWRITE) ? O_RDWR : (style & OF_WRITE) ? O_WRONLY : O_RDONLY;
    int fd = open(name, flags);
    if (of) {
        memset(of, 0, sizeof(*of));
        of->cBytes = (unsigned char)sizeof(*of);
        if (fd < 0) of->nErrCode = 2; /* ERROR_FILE_NOT_FOUND */
        else strncpy(of->szPathName, name, sizeof(of->szPathName) - 1);
    }
    return fd;
}

int GetFileSizeEx(intptr_t handle, int64_t *size)
{
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    *size = (int64_t)st.st_size;
    return 1;
}

/* Reads until the count is met or the file ends, as a synchronous ReadFile does. */
int ReadFile(intptr_t handle, void *buffer, unsigned int count, unsigned int *read_count, void *overlapped)
{
    unsigned int done = 0;
    while (done < count) {
        ssize_t n = read((int)handle, (char *)buffer + done, count - done);
        if (n < 0) { if (read_count) *read_count = done; return 0; }
        if (n == 0) break;
        done += (unsigned int)n;
    }
    if (read_count) *read_count = done;
    return 1;
}

int WriteFile(intptr_t handle, const void *buffer, unsigned int count, unsigned int *written, void *overlapped)
{
    unsigned int done = 0;
    while (done < count) {
        ssize_t n = write((int)handle, (const char *)buffer + done, count - done);
        if (n <= 0) { if (written) *written = done; return 0; }
        done += (unsigned int)n;
    }
    if (written) *written = done;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0;
}
