/*
 * Stand-in for the Windows Credential Manager (advapi32.dll CredWrite, CredRead, CredDelete,
 * CredFree), which MyE911's CredentialManager calls. Mono finds it as libadvapi32.so on
 * LD_LIBRARY_PATH. Generic credentials (target, user name, blob) are kept in a file, one a line as
 * hex, so that a credential written by one run is read by the next: the file that CREDENTIALS_FILE
 * names, else ~/.advapi32-credentials.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;

/* CREDENTIALW, as CredentialManager.NativeCredential lays it out */
typedef struct {
    uint32_t Flags;
    uint32_t Type;
    WCHAR *TargetName;
    WCHAR *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    WCHAR *TargetAlias;
    WCHAR *UserName;
} CREDENTIALW;

#define MAX_FIELD 4096
#define ERROR_NOT_FOUND 1168

static const char *store_path(void) {
    static char path[4096];
    const char *file = getenv("CREDENTIALS_FILE");
    if (file && *file) return file;
    snprintf(path, sizeof path, "%s/.advapi32-credentials", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static size_t wlen(const WCHAR *s) {
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static void put_hex(FILE *f, const uint8_t *bytes, size_t n) {
    for (size_t i = 0; i < n; i++) fprintf(f, "%02x", bytes[i]);
    if (n == 0) fputc('-', f);
}

/* Decodes a hex field into out; returns its length in bytes. */
static size_t get_hex(const char *hex, uint8_t *out) {
    size_t n = 0;
    unsigned byte;
    while (n < MAX_FIELD && sscanf(hex + 2 * n, "%2x", &byte) == 1) out[n++] = (uint8_t)byte;
    return n;
}

typedef struct {
    uint32_t type;
    uint8_t target[MAX_FIELD], user[MAX_FIELD], blob[MAX_FIELD];
    size_t target_len, user_len, blob_len;
} record;

/* Reads the next record of the store; 0 at its end. */
static int read_record(FILE *f, record *r) {
    static char t[2 * MAX_FIELD + 2], u[2 * MAX_FIELD + 2], b[2 * MAX_FIELD + 2];
    if (fscanf(f, "%u %8193s %8193s %8193s", &r->type, t, u, b) != 4) return 0;
    r->target_len = get_hex(t, r->target);
    r->user_len = get_hex(u, r->user);
    r->blob_len = get_hex(b, r->blob);
    return 1;
}

static int same_target(const record *r, const WCHAR *target, uint32_t type) {
    return r->type == type && r->target_len == wlen(target) * 2 && memcmp(r->target, target, r->target_len) == 0;
}

/* Copies every record but the one for target to a new store, then adds cred if given. */
static int rewrite(const WCHAR *target, uint32_t type, const CREDENTIALW *cred, int *found) {
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp", store_path());
    FILE *out = fopen(tmp, "w");
    if (!out) return 0;
    FILE *in = fopen(store_path(), "r");
    record *r = malloc(sizeof *r);
    *found = 0;
    while (in && read_record(in, r)) {
        if (same_target(r, target, type)) {
            *found = 1;
            continue;
        }
        fprintf(out, "%u ", r->type);
        put_hex(out, r->target, r->target_len);
        fputc(' ', out);
        put_hex(out, r->user, r->user_len);
        fputc(' ', out);
        put_hex(out, r->blob, r->blob_len);
        fputc('\n', out);
    }
    free(r);
    if (in) fclose(in);
    if (cred) {
        fprintf(out, "%u ", cred->Type);
        put_hex(out, (const uint8_t *)cred->TargetName, wlen(cred->TargetName) * 2);
        fputc(' ', out);
        put_hex(out, (const uint8_t *)cred->UserName, wlen(cred->UserName) * 2);
        fputc(' ', out);
        put_hex(out, cred->CredentialBlob, cred->CredentialBlobSize);
        fputc('\n', out);
    }
    fclose(out);
    return rename(tmp, store_path()) == 0;
}

int CredWrite(const CREDENTIALW *credential, uint32_t flags) {
    int found;
    (void)flags;
    if (!credential || !credential->TargetName || credential->CredentialBlobSize > MAX_FIELD) {
        errno = EINVAL;
        return 0;
    }
    return rewrite(credential->TargetName, credential->Type, credential, &found);
}

int CredDelete(const WCHAR *target, uint32_t type, int flags) {
    int found;
    (void)flags;
    if (!rewrite(target, type, NULL, &found)) return 0;
    if (!found) errno = ERROR_NOT_FOUND;
    return found;
}

/* Hands back one block, a CREDENTIALW followed by its strings and blob, that CredFree frees. */
int CredRead(const WCHAR *target, uint32_t type, int flags, CREDENTIALW **credential) {
    (void)flags;
    *credential = NULL;
    FILE *in = fopen(store_path(), "r");
    record *r = malloc(sizeof *r);
    int found = 0;
    while (in && !found && read_record(in, r)) found = same_target(r, target, type);
    if (in) fclose(in);
    if (found) {
        CREDENTIALW *c = calloc(1, sizeof *c + r->target_len + r->user_len + r->blob_len + 4);
        uint8_t *p = (uint8_t *)(c + 1);
        c->Type = r->type;
        c->Persist = 2;
        c->TargetName = (WCHAR *)memcpy(p, r->target, r->target_len);
        p += r->target_len + 2;
        c->UserName = (WCHAR *)memcpy(p, r->user, r->user_len);
        p += r->user_len + 2;
        c->CredentialBlob = memcpy(p, r->blob, r->blob_len);
        c->CredentialBlobSize = (uint32_t)r->blob_len;
        *credential = c;
    } else {
        errno = ERROR_NOT_FOUND;
    }
    free(r);
    return found;
}

int CredFree(void *credential) {
    free(credential);
    return 1;
}
