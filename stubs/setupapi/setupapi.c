/*
 * Stand-in for SetupAPI's SetupIterateCabinet (setupapi.dll) off Windows, loaded by Mono as
 * libsetupapi.so. libmspack reads the cabinet. For each file the callback gets
 * SPFILENOTIFY_FILEINCABINET with a FILE_IN_CABINET_INFO and the cabinet's path, and answers
 * FILEOP_DOIT (extract to FullTargetName), FILEOP_SKIP or FILEOP_ABORT.
 */
#include <errno.h>
#include <mspack.h>
#include <string.h>

#define SPFILENOTIFY_FILEINCABINET 0x11
#define FILEOP_ABORT 0
#define FILEOP_DOIT 1

typedef unsigned int (*PSP_FILE_CALLBACK)(void *context, unsigned int notification, void *param1, void *param2);

typedef struct {
    const char *NameInCabinet;
    unsigned int FileSize;
    unsigned int Win32Error;
    unsigned short DosDate;
    unsigned short DosTime;
    unsigned short DosAttribs;
    char FullTargetName[260];
} FILE_IN_CABINET_INFO;

/* Windows paths arrive with '\' separators. */
static void to_unix_path(char *path)
{
    for (; *path; path++)
        if (*path == '\\')
            *path = '/';
}

int SetupIterateCabinet(const char *cabinetFile, unsigned int reserved, PSP_FILE_CALLBACK callback, void *context)
{
    char cabPath[4096];
    struct mscab_decompressor *cabd = mspack_create_cab_decompressor(NULL);
    struct mscabd_cabinet *cab;
    struct mscabd_file *file;
    int ok = 1;

    strncpy(cabPath, cabinetFile, sizeof(cabPath) - 1);
    cabPath[sizeof(cabPath) - 1] = '\0';
    to_unix_path(cabPath);
    if (!cabd || !(cab = cabd->open(cabd, cabPath))) {
        int error = cabd && cabd->last_error(cabd) == MSPACK_ERR_OPEN ? ENOENT : EINVAL;
        mspack_destroy_cab_decompressor(cabd);
        errno = error;
        return 0;
    }

    for (file = cab->files; file && ok; file = file->next) {
        FILE_IN_CABINET_INFO info;
        unsigned int op;

        memset(&info, 0, sizeof(info));
        info.NameInCabinet = file->filename;
        info.FileSize = file->length;
        op = callback(context, SPFILENOTIFY_FILEINCABINET, &info, (void *)cabinetFile);
        if (op == FILEOP_ABORT) {
            errno = ECANCELED;
            ok = 0;
        } else if (op == FILEOP_DOIT) {
            to_unix_path(info.FullTargetName);
            if (cabd->extract(cabd, file, info.FullTargetName) != MSPACK_ERR_OK) {
                errno = EIO;
                ok = 0;
            }
        }
    }

    cabd->close(cabd, cab);
    mspack_destroy_cab_decompressor(cabd);
    return ok;
}
