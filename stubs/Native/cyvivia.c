/*
 * Stand-in for the native Windows libraries the parts call through P/Invoke, built with gcc as
 * one Linux shared library (libcyviviastandin.so) that each assembly's .dll.config maps the
 * library names to:
 *  - ldzip.dll: CompressData / DecompressData / LDCompressFile / FreeResult compress for real
 *    with zlib (the original length in 4 bytes, little-endian, then the zlib stream);
 *  - LDHashUtil_x64.dll: GetMD5Hash / GetMD5HashForFile compute MD5 (RFC 1321);
 *  - makecab.dll: MakeCAB / MakeCABBasePath write a real cabinet file (MS-CAB, stored without
 *    compression) of the files named in a double-null-terminated UTF-16 list, each under its
 *    file name or its path below the base path;
 *  - CyviVia.ManagementSuite.WinConsole.Win32.DLL: RC4Crypt is RC4 over the data;
 *  - kernel32's LoadLibrary / GetProcAddress / FreeLibrary / SetDllDirectory load a library for
 *    real (dlopen of the same name ending in .so, as this machine has no DLLs).
 * win32.c, linked into the same library, holds kernel32's INI readers and the provisioning DLLs.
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

/* A Windows path as this machine names it (win32.c) */
void unixpath(const char *in, char *out, size_t n);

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

/* ---- LDHashUtil_x64.dll: MD5 (RFC 1321) ---- */

typedef struct { uint32_t a, b, c, d; uint64_t len; unsigned char buf[64]; size_t n; } md5;

static const uint32_t K[64] = {
    0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
    0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
    0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
    0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
    0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
    0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
    0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
    0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391 };
static const int R[64] = { 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
    5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
    6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21 };

static void md5_block(md5 *m, const unsigned char *p)
{
    uint32_t w[16], a = m->a, b = m->b, c = m->c, d = m->d;
    for (int i = 0; i < 16; i++)
        w[i] = p[i * 4] | (p[i * 4 + 1] << 8) | (p[i * 4 + 2] << 16) | ((uint32_t)p[i * 4 + 3] << 24);
    for (int i = 0; i < 64; i++) {
        uint32_t f; int g;
        if (i < 16) { f = (b & c) | (~b & d); g = i; }
        else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) % 16; }
        else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) % 16; }
        else { f = c ^ (b | ~d); g = (7 * i) % 16; }
        uint32_t t = d; d = c; c = b;
        uint32_t x = a + f + K[i] + w[g];
        b = b + ((x << R[i]) | (x >> (32 - R[i])));
        a = t;
    }
    m->a += a; m->b += b; m->c += c; m->d += d;
}

static void md5_init(md5 *m) { m->a = 0x67452301; m->b = 0xefcdab89; m->c = 0x98badcfe; m->d = 0x10325476; m->len = 0; m->n = 0; }

static void md5_add(md5 *m, const unsigned char *p, size_t n)
{
    m->len += n;
    while (n--) {
        m->buf[m->n++] = *p++;
        if (m->n == 64) { md5_block(m, m->buf); m->n = 0; }
    }
}

static void md5_end(md5 *m, unsigned char out[16])
{
    uint64_t bits = m->len * 8;
    unsigned char pad = 0x80, zero = 0, len[8];
    md5_add(m, &pad, 1);
    while (m->n != 56) md5_add(m, &zero, 1);
    for (int i = 0; i < 8; i++) len[i] = (bits >> (8 * i)) & 0xff;
    md5_add(m, len, 8);
    uint32_t v[4] = { m->a, m->b, m->c, m->d };
    for (int i = 0; i < 16; i++) out[i] = (v[i / 4] >> (8 * (i % 4))) & 0xff;
}

int GetMD5Hash(const unsigned char *data, int numBytes, unsigned char *hash)
{
    md5 m;
    md5_init(&m);
    md5_add(&m, data, numBytes > 0 ? (size_t)numBytes : 0);
    md5_end(&m, hash);
    return 1;
}

/* the path arrives as UTF-16 (CharSet.Unicode) */
static void utf16_to_utf8(const uint16_t *in, char *out, size_t n)
{
    size_t o = 0;
    for (; *in && o + 4 < n; in++) {
        uint32_t c = *in;
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xc0 | (c >> 6); out[o++] = 0x80 | (c & 0x3f); }
        else { out[o++] = 0xe0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3f); out[o++] = 0x80 | (c & 0x3f); }
    }
    out[o] = 0;
}

int GetMD5HashForFile(const uint16_t *filePath, unsigned char *hash)
{
    char p[4096];
    long size;
    utf16_to_utf8(filePath, p, sizeof p);
    unsigned char *data = read_file(p, &size);
    if (!data)
        return 0;
    GetMD5Hash(data, (int)size, hash);
    free(data);
    return 1;
}

/* ---- makecab.dll: stored (uncompressed) cabinet ---- */

static void put16(FILE *f, unsigned v) { fputc(v & 0xff, f); fputc((v >> 8) & 0xff, f); }
static void put32(FILE *f, uint32_t v) { put16(f, v & 0xffff); put16(f, v >> 16); }

typedef struct { char path[4096]; char name[1024]; uint32_t size; unsigned date, time; } cabfile;

static int make_cab(const char *cabPath, const unsigned char *list, int listLength, const char *basePath)
{
    cabfile *files = NULL;
    int count = 0;
    const uint16_t *p = (const uint16_t *)list, *end = (const uint16_t *)(list + listLength);
    char base[4096] = "";
    if (basePath)
        unixpath(basePath, base, sizeof base);
    while (p < end && *p) {
        char utf8[4096];
        utf16_to_utf8(p, utf8, sizeof utf8);
        while (p < end && *p) p++;
        p++;
        files = realloc(files, sizeof(cabfile) * (count + 1));
        cabfile *c = &files[count++];
        unixpath(utf8, c->path, sizeof c->path);
        struct stat st;
        if (stat(c->path, &st) != 0) { free(files); return 0; }
        c->size = (uint32_t)st.st_size;
        struct tm *t = localtime(&st.st_mtime);
        c->date = ((t->tm_year - 80) << 9) | ((t->tm_mon + 1) << 5) | t->tm_mday;
        c->time = (t->tm_hour << 11) | (t->tm_min << 5) | (t->tm_sec / 2);
        const char *name = strrchr(c->path, '/') ? strrchr(c->path, '/') + 1 : c->path;
        if (*base) {
            /* the name below the base path, wherever the base path stands in the file's path */
            size_t bl = strlen(base);
            for (const char *s = c->path; *s; s++)
                if (strncasecmp(s, base, bl) == 0) { name = s + bl; break; }
        }
        snprintf(c->name, sizeof c->name, "%s", name);
        for (char *s = c->name; *s; s++) if (*s == '/') *s = '\\';
    }
    if (count == 0) { free(files); return 0; }

    uint32_t total = 0, filesBytes = 0;
    for (int i = 0; i < count; i++) { total += files[i].size; filesBytes += 16 + strlen(files[i].name) + 1; }
    uint32_t blocks = (total + 32767) / 32768;
    uint32_t coffFiles = 36 + 8, coffData = coffFiles + filesBytes;
    uint32_t cabSize = coffData + blocks * 8 + total;

    char out[4096];
    unixpath(cabPath, out, sizeof out);
    FILE *f = fopen(out, "wb");
    if (!f) { free(files); return 0; }
    fwrite("MSCF", 1, 4, f); put32(f, 0); put32(f, cabSize); put32(f, 0); put32(f, coffFiles); put32(f, 0);
    fputc(3, f); fputc(1, f); put16(f, 1); put16(f, count); put16(f, 0); put16(f, 0); put16(f, 0);
    put32(f, coffData); put16(f, blocks); put16(f, 0);
    uint32_t offset = 0;
    for (int i = 0; i < count; i++) {
        put32(f, files[i].size); put32(f, offset); put16(f, 0); put16(f, files[i].date); put16(f, files[i].time);
        put16(f, 0x20 | 0x80);
        fwrite(files[i].name, 1, strlen(files[i].name) + 1, f);
        offset += files[i].size;
    }
    /* data blocks of 32 KB, running across the files in order */
    unsigned char block[32768];
    size_t fill = 0;
    int ok = 1;
    for (int i = 0; i < count && ok; i++) {
        FILE *in = fopen(files[i].path, "rb");
        if (!in) { ok = 0; break; }
        size_t n;
        while ((n = fread(block + fill, 1, sizeof block - fill, in)) > 0) {
            fill += n;
            if (fill == sizeof block) { put32(f, 0); put16(f, fill); put16(f, fill); fwrite(block, 1, fill, f); fill = 0; }
        }
        fclose(in);
    }
    if (ok && fill > 0) { put32(f, 0); put16(f, fill); put16(f, fill); fwrite(block, 1, fill, f); }
    fclose(f);
    free(files);
    return ok;
}

int MakeCAB(const char *cabPath, const unsigned char *list, int listLength, const char *logPath)
{
    return make_cab(cabPath, list, listLength, NULL);
}

int MakeCABBasePath(const char *cabPath, const unsigned char *list, int listLength, const char *logPath, const char *basePath)
{
    return make_cab(cabPath, list, listLength, basePath);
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

