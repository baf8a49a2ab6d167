/*
 * Stand-in for the native Windows libraries part 004 (CyviVia.ManagementSuite.Data) calls through
 * P/Invoke, built as a Linux shared library (libcyvivia004standin.so) that the assembly's
 * .dll.config maps the library names to:
 *  - ldzip.dll: CompressData / DecompressData / LDCompressFile / FreeResult compress for real
 *    with zlib (the original length in 4 bytes, little-endian, then the zlib stream);
 *  - makecab.dll: MakeCAB writes a real cabinet file (MS-CAB, stored without compression) of the
 *    files named in a double-null-terminated UTF-16 list;
 *  - CyviVia.ManagementSuite.WinConsole.Win32.DLL: RC4Crypt is RC4 over the data;
 *  - kernel32's LoadLibrary / GetProcAddress / FreeLibrary / SetDllDirectory load a library for
 *    real (dlopen of the same name ending in .so, as this machine has no DLLs).
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <zlib.h>

static void unixpath(const char *in, char *out, size_t n)
{
    size_t i;
    for (i = 0; in && in[i] && i + 1 < n; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
    if (((out[0] >= 'A' && out[0] <= 'Z') || (out[0] >= 'a' && out[0] <= 'z')) && out[1] == ':')
        memmove(out, out + 2, strlen(out + 2) + 1);
}

/* ---- ldzip.dll ---- */

void *CompressData(const unsigned char *data, int *size)
{
    uLongf out = compressBound((uLong)*size) + 4;
    unsigned char *buf = malloc(out);
    if (!buf)
        return NULL;
    uLongf body = out - 4;
    if (compress2(buf + 4, &body, data, (uLong)*size, Z_BEST_COMPRESSION) != Z_OK) {
        free(buf);
        *size = 0;
        return NULL;
    }
    buf[0] = *size & 0xff; buf[1] = (*size >> 8) & 0xff; buf[2] = (*size >> 16) & 0xff; buf[3] = (*size >> 24) & 0xff;
    *size = (int)body + 4;
    return buf;
}

void *DecompressData(const unsigned char *data, int *size)
{
    if (*size < 4) {
        *size = 0;
        return NULL;
    }
    uLongf out = (uLongf)data[0] | ((uLongf)data[1] << 8) | ((uLongf)data[2] << 16) | ((uLongf)data[3] << 24);
    unsigned char *buf = malloc(out ? out : 1);
    if (!buf || uncompress(buf, &out, data + 4, (uLong)(*size - 4)) != Z_OK) {
        free(buf);
        *size = 0;
        return NULL;
    }
    *size = (int)out;
    return buf;
}

void FreeResult(void *result)
{
    free(result);
}

static unsigned char *read_file(const char *name, long *len)
{
    char path[4096];
    unixpath(name, path, sizeof path);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *buf = malloc(*len ? *len : 1);
    if (buf && fread(buf, 1, *len, f) != (size_t)*len) {
        free(buf);
        buf = NULL;
    }
    fclose(f);
    return buf;
}

unsigned int LDCompressFile(const char *input, const char *output)
{
    long len;
    unsigned char *data = read_file(input, &len);
    if (!data)
        return 0;
    int size = (int)len;
    unsigned char *packed = CompressData(data, &size);
    free(data);
    if (!packed)
        return 0;
    char path[4096];
    unixpath(output, path, sizeof path);
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(packed, 1, size, f) == (size_t)size;
    if (f)
        fclose(f);
    free(packed);
    return ok ? 1 : 0;
}

/* ---- makecab.dll ---- */

static void put16(FILE *f, unsigned v) { fputc(v & 0xff, f); fputc((v >> 8) & 0xff, f); }
static void put32(FILE *f, uint32_t v) { put16(f, v & 0xffff); put16(f, v >> 16); }

/* UTF-16LE (one name) to UTF-8. */
static size_t utf16_to_utf8(const unsigned char *s, size_t units, char *out, size_t n)
{
    size_t o = 0;
    for (size_t i = 0; i < units && o + 4 < n; i++) {
        unsigned c = s[2 * i] | (s[2 * i + 1] << 8);
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < units) {
            unsigned d = s[2 * i + 2] | (s[2 * i + 3] << 8);
            c = 0x10000 + ((c - 0xd800) << 10) + (d - 0xdc00);
            i++;
        }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xc0 | (c >> 6); out[o++] = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { out[o++] = 0xe0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3f); out[o++] = 0x80 | (c & 0x3f); }
        else { out[o++] = 0xf0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3f); out[o++] = 0x80 | ((c >> 6) & 0x3f); out[o++] = 0x80 | (c & 0x3f); }
    }
    out[o] = 0;
    return o;
}

struct cabfile { char path[4096]; const char *name; uint32_t size; unsigned date, time, utf8; };

int MakeCAB(const char *cabPath, const unsigned char *list, int listLength, const char *logPath)
{
    struct cabfile *files = NULL;
    int count = 0;
    for (int i = 0; i + 1 < listLength;) {
        int units = 0;
        while (i + 2 * units + 1 < listLength && (list[i + 2 * units] || list[i + 2 * units + 1]))
            units++;
        if (units == 0)
            break;
        files = realloc(files, sizeof *files * (count + 1));
        struct cabfile *cf = &files[count++];
        char name[4096];
        utf16_to_utf8(list + i, units, name, sizeof name);
        unixpath(name, cf->path, sizeof cf->path);
        i += 2 * units + 2;
    }
    if (count == 0 || count > 0xffff) {
        free(files);
        return 0;
    }

    uint64_t total = 0;
    uint32_t namesLen = 0;
    for (int i = 0; i < count; i++) {
        struct stat st;
        if (stat(files[i].path, &st) != 0 || !S_ISREG(st.st_mode)) {
            free(files);
            return 0;
        }
        const char *slash = strrchr(files[i].path, '/');
        files[i].name = slash ? slash + 1 : files[i].path;
        files[i].size = (uint32_t)st.st_size;
        struct tm tm;
        localtime_r(&st.st_mtime, &tm);
        files[i].date = ((tm.tm_year - 80) << 9) | ((tm.tm_mon + 1) << 5) | tm.tm_mday;
        files[i].time = (tm.tm_hour << 11) | (tm.tm_min << 5) | (tm.tm_sec / 2);
        files[i].utf8 = 0;
        for (const char *p = files[i].name; *p; p++)
            if ((unsigned char)*p >= 0x80)
                files[i].utf8 = 1;
        total += st.st_size;
        namesLen += (uint32_t)strlen(files[i].name) + 1;
    }
    const uint32_t block = 32768;
    uint32_t blocks = (uint32_t)((total + block - 1) / block);
    if (blocks > 0xffff) {
        free(files);
        return 0;
    }
    uint32_t coffFiles = 36 + 8;
    uint32_t coffData = coffFiles + 16 * count + namesLen;
    uint32_t cabSize = coffData + 8 * blocks + (uint32_t)total;

    char path[4096];
    unixpath(cabPath, path, sizeof path);
    FILE *f = fopen(path, "wb");
    if (!f) {
        free(files);
        return 0;
    }
    /* CFHEADER */
    fwrite("MSCF", 1, 4, f);
    put32(f, 0); put32(f, cabSize); put32(f, 0); put32(f, coffFiles); put32(f, 0);
    fputc(3, f); fputc(1, f);
    put16(f, 1); put16(f, count); put16(f, 0); put16(f, 0); put16(f, 0);
    /* CFFOLDER: stored (no compression) */
    put32(f, coffData); put16(f, blocks); put16(f, 0);
    /* CFFILE */
    uint32_t offset = 0;
    for (int i = 0; i < count; i++) {
        put32(f, files[i].size); put32(f, offset); put16(f, 0);
        put16(f, files[i].date); put16(f, files[i].time); put16(f, 0x20 | (files[i].utf8 ? 0x80 : 0));
        fwrite(files[i].name, 1, strlen(files[i].name) + 1, f);
        offset += files[i].size;
    }
    /* CFDATA: the files one after another, in blocks of 32 KB */
    unsigned char *buf = malloc(block);
    uint32_t fill = 0;
    int ok = buf != NULL;
    for (int i = 0; ok && i < count; i++) {
        FILE *in = fopen(files[i].path, "rb");
        if (!in) { ok = 0; break; }
        size_t r;
        while ((r = fread(buf + fill, 1, block - fill, in)) > 0) {
            fill += (uint32_t)r;
            if (fill == block) {
                put32(f, 0); put16(f, fill); put16(f, fill); fwrite(buf, 1, fill, f);
                fill = 0;
            }
        }
        fclose(in);
    }
    if (ok && fill > 0) {
        put32(f, 0); put16(f, fill); put16(f, fill); fwrite(buf, 1, fill, f);
    }
    free(buf);
    ok = ok && ftell(f) == (long)cabSize;
    fclose(f);

    if (logPath && *logPath) {
        char lp[4096];
        unixpath(logPath, lp, sizeof lp);
        FILE *log = fopen(lp, "a");
        if (log) {
            for (int i = 0; i < count; i++)
                fprintf(log, "%s: added %s (%u bytes)\n", path, files[i].name, files[i].size);
            fprintf(log, "%s: %s\n", path, ok ? "done" : "failed");
            fclose(log);
        }
    }
    free(files);
    return ok;
}

/* ---- CyviVia.ManagementSuite.WinConsole.Win32.DLL ---- */

void RC4Crypt(const unsigned char *data, int dataLen, const unsigned char *password, int pwdLen, unsigned char *newData)
{
    unsigned char s[256];
    int i, j = 0;
    for (i = 0; i < 256; i++)
        s[i] = (unsigned char)i;
    for (i = 0; i < 256 && pwdLen > 0; i++) {
        j = (j + s[i] + password[i % pwdLen]) & 0xff;
        unsigned char t = s[i]; s[i] = s[j]; s[j] = t;
    }
    i = j = 0;
    for (int k = 0; k < dataLen; k++) {
        i = (i + 1) & 0xff;
        j = (j + s[i]) & 0xff;
        unsigned char t = s[i]; s[i] = s[j]; s[j] = t;
        newData[k] = data[k] ^ s[(s[i] + s[j]) & 0xff];
    }
}

/* ---- kernel32: loading a library ---- */

static char dll_directory[4096];

int SetDllDirectory(const char *path)
{
    unixpath(path ? path : "", dll_directory, sizeof dll_directory);
    return 1;
}

void *LoadLibrary(const char *name)
{
    char path[4096], so[8200];
    if (!name)
        return NULL;
    unixpath(name, path, sizeof path);
    size_t n = strlen(path);
    if (n > 4 && strcasecmp(path + n - 4, ".dll") == 0)
        path[n - 4] = 0;
    snprintf(so, sizeof so, "%s%s%s.so", path[0] != '/' && dll_directory[0] ? dll_directory : "",
             path[0] != '/' && dll_directory[0] ? "/" : "", path);
    return dlopen(so, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}
