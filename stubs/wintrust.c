/* Stand-in for Windows' wintrust.dll: WinVerifyTrust checks a file's Authenticode signature and
   chain with `osslsigncode verify`, against the root certificates in the PEM file named by
   WINTRUST_CA_FILE. Built into libwintrust.so, which Mono loads for "wintrust.dll". */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/wait.h>
#include <unistd.h>

#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)
#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

struct file_info { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile; void *pgKnownSubject; };
struct trust_data {
    uint32_t cbStruct; void *pPolicyCallbackData; void *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice;
    struct file_info *pFile;
};

/* UTF-16 to UTF-8 */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(4 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

int32_t WinVerifyTrust(void *hwnd, const void *action, struct trust_data *data)
{
    const char *ca = getenv("WINTRUST_CA_FILE");
    if (!data || !data->pFile || !data->pFile->pcwszFilePath || !ca)
        return TRUST_E_NOSIGNATURE;
    char *path = utf8(data->pFile->pcwszFilePath);
    int status = -1;
    pid_t pid = fork();
    if (pid == 0) {
        int null = open("/dev/null", O_WRONLY);
        dup2(null, 1);
        dup2(null, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-CAfile", ca, "-in", path, (char *)0);
        _exit(127);
    }
    if (pid > 0)
        while (waitpid(pid, &status, 0) < 0 && errno == EINTR) {}
    free(path);
    return WIFEXITED(status) && WEXITSTATUS(status) == 0 ? 0 : TRUST_E_SUBJECT_NOT_TRUSTED;
}
