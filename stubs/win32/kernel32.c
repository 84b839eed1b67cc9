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

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_ALWAYS 2

/* Opens or creates a file for the access and creation mode asked; gives the descriptor, or -1
   (INVALID_HANDLE_VALUE) with errno as the last error. Sharing modes are not enforced here. */
intptr_t CreateFile(const char *name, unsigned int access, unsigned int share, void *security,
                    unsigned int disposition, unsigned int attributes, void *template_file)
{
    int flags = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (disposition == CREATE_ALWAYS) flags |= O_CREAT | O_TRUNC; /* else OPEN_EXISTING */
    return open(name, flags, 0666);
}

/* Moves the file position from the start (0), the current position (1) or the end (2). */
int SetFilePointerEx(intptr_t handle, int64_t distance, int64_t *new_position, unsigned int method)
{
    off_t position = lseek((int)handle, (off_t)distance, method == 1 ? SEEK_CUR : method == 2 ? SEEK_END : SEEK_SET);
    if (position < 0) return 0;
    if (new_position) *new_position = (int64_t)position;
    return 1;
}

int FlushFileBuffers(intptr_t handle)
{
    return fsync((int)handle) == 0;
}
