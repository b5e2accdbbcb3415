/*
 * Stand-in for Fusion's CreateAssemblyCache (fusion.dll) off Windows, loaded by Mono as
 * libfusion.so. The IAssemblyCache it hands out passes InstallAssembly and UninstallAssembly on
 * to Mono's gacutil; the slots that the installer does not call answer E_NOTIMPL. Mono calls the
 * object through its vtable: QueryInterface, AddRef, Release, then the interface's methods.
 */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>

#define S_OK 0
#define S_FALSE 1
#define E_NOTIMPL ((int)0x80004001)
#define E_FAIL ((int)0x80004005)
#define ASSEMBLY_COMMIT_FLAG_FORCE 2
#define UNINSTALLED 1
#define ALREADY_UNINSTALLED 3

typedef struct { void **vtbl; } AssemblyCache;

/* Turns a UTF-16 Windows string into a UTF-8 string quoted for the shell, '\' made '/'. */
static void quote_arg(const unsigned short *wide, char *out, size_t outSize)
{
    char utf8[4096], *in = (char *)wide, *to = utf8, *from;
    size_t inLeft = 0, toLeft = sizeof(utf8) - 1;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");

    while (wide[inLeft / 2])
        inLeft += 2;
    iconv(cd, &in, &inLeft, &to, &toLeft);
    iconv_close(cd);
    *to = '\0';

    to = out;
    *to++ = '\'';
    for (from = utf8; *from && to < out + outSize - 6; from++) {
        if (*from == '\'') {
            memcpy(to, "'\\''", 4);
            to += 4;
        } else {
            *to++ = *from == '\\' ? '/' : *from;
        }
    }
    *to++ = '\'';
    *to = '\0';
}

/* Runs gacutil with the arguments given; returns its exit code and keeps its output. */
static int gacutil(const char *args, char *output, size_t outputSize)
{
    char command[8300];
    size_t length = 0, n;
    FILE *pipe;
    int status;

    snprintf(command, sizeof(command), "gacutil %s 2>&1", args);
    if (!(pipe = popen(command, "r")))
        return -1;
    while ((n = fread(output + length, 1, outputSize - 1 - length, pipe)) > 0)
        length += n;
    output[length] = '\0';
    status = pclose(pipe);
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

static int QueryInterface(AssemblyCache *self, const void *iid, void **object)
{
    *object = self;
    return S_OK;
}

static unsigned int AddRef(AssemblyCache *self)
{
    return 1;
}

static unsigned int Release(AssemblyCache *self)
{
    return 1;
}

static int UninstallAssembly(AssemblyCache *self, int flags, const unsigned short *assemblyName, void *refData, int *disposition)
{
    char args[8200], output[8192];
    const char *count;

    snprintf(args, sizeof(args), "-u ");
    quote_arg(assemblyName, args + 3, sizeof(args) - 3);
    if (gacutil(args, output, sizeof(output)) != 0)
        return E_FAIL;
    /* gacutil exits 0 when nothing matched, and tells how many it removed. */
    count = strstr(output, "Assemblies uninstalled = ");
    if (count && atoi(count + strlen("Assemblies uninstalled = ")) > 0) {
        *disposition = UNINSTALLED;
        return S_OK;
    }
    *disposition = ALREADY_UNINSTALLED;
    return S_FALSE;
}

static int NotImplemented(void)
{
    return E_NOTIMPL;
}

static int InstallAssembly(AssemblyCache *self, int flags, const unsigned short *assemblyFilePath, void *refData)
{
    char args[8200], output[8192];

    snprintf(args, sizeof(args), "-i ");
    quote_arg(assemblyFilePath, args + 3, sizeof(args) - 6);
    strcat(args, flags & ASSEMBLY_COMMIT_FLAG_FORCE ? " -f" : "");
    return gacutil(args, output, sizeof(output)) == 0 ? S_OK : E_FAIL;
}

static void *vtable[] = {
    QueryInterface, AddRef, Release,
    UninstallAssembly, NotImplemented, NotImplemented, NotImplemented, InstallAssembly
};

static AssemblyCache assemblyCache = { vtable };

int CreateAssemblyCache(AssemblyCache **ppAsmCache, unsigned int reserved)
{
    *ppAsmCache = &assemblyCache;
    return S_OK;
}
