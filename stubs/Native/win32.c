/*
 * Stand-in for the native Windows libraries the provisioning part calls through P/Invoke, linked
 * with cyvivia.c into libcyviviastandin.so, which the assemblies' .dll.config map the names to:
 *  - kernel32's GetPrivateProfileStringA / GetPrivateProfileIntA read INI files for real
 *    (sections and keys compared without case; Windows paths with backslashes are accepted);
 *  - CPPRaxferWrapper.dll (file transfer to and commands on a remote device) and
 *    PXEConfigRemote.dll (configures a remote PXE representative) talk to other machines, so
 *    they are plain: only this machine answers (a loopback address or its own host name), a
 *    PutFile to it copies the file, and everything else fails as an unreachable device does.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <limits.h>

void unixpath(const char *in, char *out, size_t n)
{
    size_t i;
    for (i = 0; in && in[i] && i + 1 < n; i++)
        out[i] = in[i] == '\\' ? '/' : in[i];
    out[i] = 0;
    /* "C:/x" or "/C:/x": a drive has no meaning here; keep the rest of the path */
    if (isalpha((unsigned char)out[0]) && out[1] == ':')
        memmove(out, out + 2, strlen(out + 2) + 1);
}

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

/* Finds key in [app] of the file; copies its value to out. 1 when found. */
static int profile_lookup(const char *app, const char *key, const char *file, char *out, size_t n)
{
    char path[PATH_MAX], line[4096];
    int insec = 0, found = 0;
    FILE *f;
    unixpath(file, path, sizeof path);
    f = fopen(path, "r");
    if (!f)
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == ';' || *s == 0)
            continue;
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) { *end = 0; insec = strcasecmp(trim(s + 1), app) == 0; }
            continue;
        }
        if (!insec || !(eq = strchr(s, '=')))
            continue;
        *eq = 0;
        if (strcasecmp(trim(s), key) == 0) {
            char *v = trim(eq + 1);
            size_t len = strlen(v);
            if (len >= 2 && (v[0] == '"' || v[0] == '\'') && v[len - 1] == v[0]) { v[len - 1] = 0; v++; }
            snprintf(out, n, "%s", v);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

int GetPrivateProfileStringA(const char *app, const char *key, const char *def, char *buf, int size, const char *file)
{
    char value[4096];
    const char *v = def ? def : "";
    if (size <= 0 || !buf)
        return 0;
    if (app && key && file && profile_lookup(app, key, file, value, sizeof value))
        v = value;
    snprintf(buf, (size_t)size, "%s", v);
    return (int)strlen(buf);
}

int GetPrivateProfileIntA(const char *app, const char *key, int def, const char *file)
{
    char value[64];
    if (app && key && file && profile_lookup(app, key, file, value, sizeof value))
        return atoi(value);
    return def;
}

int GetPrivateProfileInt(const char *app, const char *key, int def, const char *file)
{
    return GetPrivateProfileIntA(app, key, def, file);
}

static int is_this_machine(const char *address, const char *host)
{
    char me[256];
    if (address && strncmp(address, "127.", 4) == 0)
        return 1;
    if (address && (strcmp(address, "::1") == 0 || strcasecmp(address, "localhost") == 0))
        return 1;
    if (gethostname(me, sizeof me) == 0 && host && *host) {
        size_t n = strcspn(me, ".");
        if (strcasecmp(host, me) == 0 || (strncasecmp(host, me, n) == 0 && (host[n] == 0 || host[n] == '.')))
            return 1;
    }
    return 0;
}

/* 0 when the device answers. */
int Ping(const char *address, const char *host)
{
    return is_this_machine(address, host) ? 0 : 1;
}

/* Copies the file to the device; 0 on success. */
int PutFile(const char *address, const char *host, const char *source, const char *dest)
{
    char from[PATH_MAX], to[PATH_MAX], buf[65536];
    FILE *in, *out;
    size_t n;
    int rc = 0;
    if (!is_this_machine(address, host))
        return 1;
    unixpath(source, from, sizeof from);
    unixpath(dest, to, sizeof to);
    if (!(in = fopen(from, "rb")))
        return 2;
    if (!(out = fopen(to, "wb"))) { fclose(in); return 3; }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0)
        if (fwrite(buf, 1, n, out) != n) { rc = 4; break; }
    fclose(in);
    if (fclose(out) != 0) rc = 4;
    return rc;
}

/* Runs a program on the device; no agent runs programs on request here. */
int RemoteExecute(const char *address, const char *host, const char *path, const char *params, int wait)
{
    (void)address; (void)host; (void)path; (void)params; (void)wait;
    return 1;
}

/* Configures the PXE representative; only this machine is reached, and it has no PXE service. */
int DoPXEConfig(const char *host)
{
    (void)host;
    return 0;
}
