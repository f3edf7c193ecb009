/*
 * Stand-in for the Rutoken PKCS#11 library (the token's vendor module) that Rutoken_Lib loads
 * through Pkcs11Interop. Only the functions and mechanisms Rutoken_Lib calls are here: slots with
 * one token each (serial number, label), a user PIN, objects kept in a text file per token
 * (tokens/token1.txt, token2.txt... next to this library), GOST R 34.10-2001 and 2012-256 key
 * pairs (CKM_GOSTR3410_KEY_PAIR_GEN), signing of a hash (CKM_GOSTR3410) and GOST R 34.11-94 /
 * 2012-256 digests (CKM_GOSTR3411, CKM_GOSTR3411_12_256). The cryptography is OpenSSL's with the
 * GOST engine (Debian's libengine-gost-openssl). A wrong PIN gives CKR_PIN_INCORRECT.
 *
 * Token file lines: "serial S", "pin P", "label L", "key ID_HEX GOST2012(0|1) PKCS8_HEX LABEL",
 * "cert ID_HEX DER_HEX LABEL".
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libgen.h>
#include <pthread.h>
#include <openssl/engine.h>
#include <openssl/evp.h>
#include <openssl/x509.h>
#include <openssl/ec.h>
#include <openssl/objects.h>
#include <p11-kit/pkcs11.h>

#define CKM_GOSTR3411_12_256 0xD4321012UL
#define MAX_TOKENS 8
#define MAX_OBJS 64
#define MAX_SESSIONS 64

typedef struct {
    int cert;                       /* 0: key pair, 1: certificate */
    unsigned char id[128]; size_t idlen;
    char label[256];
    int gost2012;
    EVP_PKEY *pkey;
    unsigned char *der; size_t derlen;
} entry_t;

typedef struct {
    char path[1024];
    char serial[32], label[64], pin[64];
    int logged;
    entry_t e[MAX_OBJS]; int n;
} token_t;

typedef struct {
    int used; CK_SLOT_ID slot;
    CK_OBJECT_HANDLE found[MAX_OBJS * 2]; int nfound, pos;
    CK_OBJECT_HANDLE signKey; int signing;
    const EVP_MD *md;
} session_t;

static token_t toks[MAX_TOKENS];
static int ntok, initialized;
static session_t sess[MAX_SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const unsigned char OID_HASH94[] = {0x06,0x07,0x2a,0x85,0x03,0x02,0x02,0x1e,0x01};
static const unsigned char OID_HASH12[] = {0x06,0x08,0x2a,0x85,0x03,0x07,0x01,0x01,0x02,0x02};

/* ---------- files ---------- */
static int unhex(const char *s, unsigned char *out, size_t max)
{
    size_t n = 0;
    while (s[0] && s[1] && n < max) { unsigned v; if (sscanf(s, "%2x", &v) != 1) break; out[n++] = v; s += 2; }
    return (int)n;
}

static void puthex(FILE *f, const unsigned char *p, size_t n)
{
    for (size_t i = 0; i < n; i++) fprintf(f, "%02x", p[i]);
    if (n == 0) fputc('-', f);
}

static void parse_entry(token_t *t, char *line, int cert)
{
    if (t->n >= MAX_OBJS) return;
    entry_t *e = &t->e[t->n];
    memset(e, 0, sizeof(*e));
    char *save, *id = strtok_r(line, " ", &save);
    char *flag = cert ? NULL : strtok_r(NULL, " ", &save);
    char *hex = strtok_r(NULL, " ", &save);
    char *label = strtok_r(NULL, "\n", &save);
    if (!id || !hex) return;
    e->cert = cert;
    e->idlen = strcmp(id, "-") ? unhex(id, e->id, sizeof(e->id)) : 0;
    snprintf(e->label, sizeof(e->label), "%s", label ? label : "");
    e->gost2012 = flag ? atoi(flag) : 0;
    e->der = malloc(strlen(hex) / 2 + 1);
    e->derlen = unhex(hex, e->der, strlen(hex) / 2);
    if (!cert) {
        const unsigned char *p = e->der;
        e->pkey = d2i_AutoPrivateKey(NULL, &p, (long)e->derlen);
        if (!e->pkey) return;
    }
    t->n++;
}

static void load_token(token_t *t)
{
    FILE *f = fopen(t->path, "r");
    if (!f) return;
    size_t cap = 1 << 16; char *line = malloc(cap);
    while (fgets(line, (int)cap, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!strncmp(line, "serial ", 7)) snprintf(t->serial, sizeof(t->serial), "%s", line + 7);
        else if (!strncmp(line, "label ", 6)) snprintf(t->label, sizeof(t->label), "%s", line + 6);
        else if (!strncmp(line, "pin ", 4)) snprintf(t->pin, sizeof(t->pin), "%s", line + 4);
        else if (!strncmp(line, "key ", 4)) parse_entry(t, line + 4, 0);
        else if (!strncmp(line, "cert ", 5)) parse_entry(t, line + 5, 1);
    }
    free(line);
    fclose(f);
}

static void load_tokens(void)
{
    Dl_info info;
    char dir[1024] = ".";
    if (dladdr((void *)load_tokens, &info) && info.dli_fname) {
        char tmp[1024]; snprintf(tmp, sizeof(tmp), "%s", info.dli_fname);
        snprintf(dir, sizeof(dir), "%s", dirname(tmp));
    }
    ntok = 0;
    for (int i = 1; i <= MAX_TOKENS; i++) {
        token_t *t = &toks[ntok];
        memset(t, 0, sizeof(*t));
        snprintf(t->path, sizeof(t->path), "%s/tokens/token%d.txt", dir, i);
        FILE *f = fopen(t->path, "r");
        if (!f) break;
        fclose(f);
        load_token(t);
        ntok++;
    }
}

static void free_tokens(void)
{
    for (int i = 0; i < ntok; i++)
        for (int j = 0; j < toks[i].n; j++) { EVP_PKEY_free(toks[i].e[j].pkey); free(toks[i].e[j].der); }
    ntok = 0;
}

/* ---------- objects: handle = slot*1000 + index*2 + 1 (private key / certificate), +2 (public key) */
static entry_t *object(CK_SLOT_ID slot, CK_OBJECT_HANDLE h, int *pub)
{
    if (slot >= (CK_SLOT_ID)ntok || h < slot * 1000 + 1) return NULL;
    unsigned long r = h - slot * 1000 - 1;
    if (r / 2 >= (unsigned long)toks[slot].n) return NULL;
    entry_t *e = &toks[slot].e[r / 2];
    *pub = (int)(r % 2);
    if (e->cert && *pub) return NULL;
    if (!e->cert && !*pub && !toks[slot].logged) return NULL;   /* private keys need the PIN */
    return e;
}

/* public key value as PKCS#11 keeps it: 64 bytes, X then Y, little-endian (the last 64 bytes of
   the SubjectPublicKeyInfo DER, an OCTET STRING) */
static int pub_value(EVP_PKEY *k, unsigned char *out)
{
    unsigned char *der = NULL;
    int n = i2d_PUBKEY(k, &der);
    if (n < 64) { OPENSSL_free(der); return 0; }
    memcpy(out, der + n - 64, 64);
    OPENSSL_free(der);
    return 1;
}

static int params_oid(EVP_PKEY *k, unsigned char *out)
{
    const EC_KEY *ec = EVP_PKEY_get0((EVP_PKEY *)k);
    if (!ec) return 0;
    ASN1_OBJECT *o = OBJ_nid2obj(EC_GROUP_get_curve_name(EC_KEY_get0_group(ec)));
    unsigned char *p = out;
    return i2d_ASN1_OBJECT(o, &p);
}

/* value of one attribute into buf (max 4096); returns length, -1 if the object has none, -2 sensitive */
static long attr_value(entry_t *e, int pub, CK_ATTRIBUTE_TYPE type, unsigned char *buf)
{
    CK_ULONG u; CK_BBOOL b;
    switch (type) {
    case CKA_CLASS: u = e->cert ? CKO_CERTIFICATE : (pub ? CKO_PUBLIC_KEY : CKO_PRIVATE_KEY); break;
    case CKA_TOKEN: b = CK_TRUE; memcpy(buf, &b, 1); return 1;
    case CKA_PRIVATE: b = (!e->cert && !pub); memcpy(buf, &b, 1); return 1;
    case CKA_ID: memcpy(buf, e->id, e->idlen); return (long)e->idlen;
    case CKA_LABEL: memcpy(buf, e->label, strlen(e->label)); return (long)strlen(e->label);
    case CKA_KEY_TYPE: if (e->cert) return -1; u = CKK_GOSTR3410; break;
    case CKA_CERTIFICATE_TYPE: if (!e->cert) return -1; u = CKC_X_509; break;
    case CKA_SIGN: if (e->cert || pub) return -1; b = CK_TRUE; memcpy(buf, &b, 1); return 1;
    case CKA_VERIFY: if (e->cert || !pub) return -1; b = CK_TRUE; memcpy(buf, &b, 1); return 1;
    case CKA_GOSTR3410_PARAMS: if (e->cert) return -1; return params_oid(e->pkey, buf);
    case CKA_GOSTR3411_PARAMS:
        if (e->cert) return -1;
        if (e->gost2012) { memcpy(buf, OID_HASH12, sizeof(OID_HASH12)); return sizeof(OID_HASH12); }
        memcpy(buf, OID_HASH94, sizeof(OID_HASH94)); return sizeof(OID_HASH94);
    case CKA_VALUE:
        if (e->cert) { if (e->derlen > 4096) return -1; memcpy(buf, e->der, e->derlen); return (long)e->derlen; }
        if (!pub) return -2;
        return pub_value(e->pkey, buf) ? 64 : -1;
    default: return -1;
    }
    memcpy(buf, &u, sizeof(u));
    return sizeof(u);
}

static session_t *session(CK_SESSION_HANDLE h)
{
    if (!initialized || h < 1 || h > MAX_SESSIONS || !sess[h - 1].used) return NULL;
    return &sess[h - 1];
}

/* ---------- functions ---------- */
static CK_RV C_Initialize_(void *args)
{
    pthread_mutex_lock(&lock);
    if (initialized) { pthread_mutex_unlock(&lock); return CKR_CRYPTOKI_ALREADY_INITIALIZED; }
    static ENGINE *eng;
    if (!eng) {
        eng = ENGINE_by_id("gost");
        if (!eng || !ENGINE_init(eng) || !ENGINE_set_default(eng, ENGINE_METHOD_ALL)) {
            pthread_mutex_unlock(&lock); return CKR_GENERAL_ERROR;
        }
    }
    load_tokens();
    memset(sess, 0, sizeof(sess));
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return CKR_OK;
}

static CK_RV C_Finalize_(void *reserved)
{
    pthread_mutex_lock(&lock);
    if (!initialized) { pthread_mutex_unlock(&lock); return CKR_CRYPTOKI_NOT_INITIALIZED; }
    free_tokens();
    initialized = 0;
    pthread_mutex_unlock(&lock);
    return CKR_OK;
}

static CK_RV C_GetSlotList_(CK_BBOOL present, CK_SLOT_ID *list, CK_ULONG *count)
{
    if (!initialized) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (list) {
        if (*count < (CK_ULONG)ntok) { *count = ntok; return CKR_BUFFER_TOO_SMALL; }
        for (int i = 0; i < ntok; i++) list[i] = i;
    }
    *count = ntok;
    return CKR_OK;
}

static void pad(unsigned char *dst, const char *src, size_t n)
{
    memset(dst, ' ', n);
    memcpy(dst, src, strlen(src) < n ? strlen(src) : n);
}

static CK_RV C_GetSlotInfo_(CK_SLOT_ID slot, CK_SLOT_INFO *info)
{
    if (!initialized) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slot >= (CK_SLOT_ID)ntok) return CKR_SLOT_ID_INVALID;
    char d[64]; snprintf(d, sizeof(d), "Virtual token reader %lu", (unsigned long)slot);
    memset(info, 0, sizeof(*info));
    pad(info->slotDescription, d, sizeof(info->slotDescription));
    pad(info->manufacturerID, "Security stand-in", sizeof(info->manufacturerID));
    info->flags = CKF_TOKEN_PRESENT | CKF_REMOVABLE_DEVICE | CKF_HW_SLOT;
    return CKR_OK;
}

static CK_RV C_GetTokenInfo_(CK_SLOT_ID slot, CK_TOKEN_INFO *info)
{
    if (!initialized) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slot >= (CK_SLOT_ID)ntok) return CKR_SLOT_ID_INVALID;
    memset(info, 0, sizeof(*info));
    pad(info->label, toks[slot].label, sizeof(info->label));
    pad(info->manufacturerID, "Security stand-in", sizeof(info->manufacturerID));
    pad(info->model, "Rutoken ECP", sizeof(info->model));
    pad(info->serialNumber, toks[slot].serial, sizeof(info->serialNumber));
    pad(info->utcTime, "", sizeof(info->utcTime));
    info->flags = CKF_LOGIN_REQUIRED | CKF_USER_PIN_INITIALIZED | CKF_TOKEN_INITIALIZED;
    info->ulMaxSessionCount = info->ulMaxRwSessionCount = MAX_SESSIONS;
    info->ulMaxPinLen = 32; info->ulMinPinLen = 4;
    info->ulTotalPublicMemory = info->ulFreePublicMemory = CK_UNAVAILABLE_INFORMATION;
    info->ulTotalPrivateMemory = info->ulFreePrivateMemory = CK_UNAVAILABLE_INFORMATION;
    return CKR_OK;
}

static CK_RV C_OpenSession_(CK_SLOT_ID slot, CK_FLAGS flags, void *app, CK_NOTIFY notify, CK_SESSION_HANDLE *h)
{
    if (!initialized) return CKR_CRYPTOKI_NOT_INITIALIZED;
    if (slot >= (CK_SLOT_ID)ntok) return CKR_SLOT_ID_INVALID;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (!sess[i].used) {
            memset(&sess[i], 0, sizeof(sess[i]));
            sess[i].used = 1; sess[i].slot = slot; *h = i + 1;
            pthread_mutex_unlock(&lock);
            return CKR_OK;
        }
    pthread_mutex_unlock(&lock);
    return CKR_SESSION_COUNT;
}

static CK_RV C_CloseSession_(CK_SESSION_HANDLE h)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    CK_SLOT_ID slot = s->slot;
    s->used = 0;
    int open = 0;
    for (int i = 0; i < MAX_SESSIONS; i++) open |= sess[i].used && sess[i].slot == slot;
    if (!open) toks[slot].logged = 0;     /* the last session closed logs the user out */
    return CKR_OK;
}

static CK_RV C_Login_(CK_SESSION_HANDLE h, CK_USER_TYPE type, unsigned char *pin, CK_ULONG len)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    token_t *t = &toks[s->slot];
    if (type != CKU_USER) return CKR_USER_TYPE_INVALID;
    if (t->logged) return CKR_USER_ALREADY_LOGGED_IN;
    if (!pin || len != strlen(t->pin) || memcmp(pin, t->pin, len)) return CKR_PIN_INCORRECT;
    t->logged = 1;
    return CKR_OK;
}

static CK_RV C_Logout_(CK_SESSION_HANDLE h)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (!toks[s->slot].logged) return CKR_USER_NOT_LOGGED_IN;
    toks[s->slot].logged = 0;
    return CKR_OK;
}

static CK_RV C_FindObjectsInit_(CK_SESSION_HANDLE h, CK_ATTRIBUTE *templ, CK_ULONG count)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    static unsigned char buf[4096];
    s->nfound = s->pos = 0;
    for (int i = 0; i < toks[s->slot].n; i++)
        for (int pub = 0; pub < 2; pub++) {
            CK_OBJECT_HANDLE oh = s->slot * 1000 + i * 2 + 1 + pub;
            int p; entry_t *e = object(s->slot, oh, &p);
            if (!e) continue;
            int ok = 1;
            for (CK_ULONG a = 0; a < count && ok; a++) {
                long n = attr_value(e, p, templ[a].type, buf);
                ok = n >= 0 && (CK_ULONG)n == templ[a].ulValueLen && !memcmp(buf, templ[a].pValue, n);
            }
            if (ok) s->found[s->nfound++] = oh;
        }
    return CKR_OK;
}

static CK_RV C_FindObjects_(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE *out, CK_ULONG max, CK_ULONG *count)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    *count = 0;
    while (*count < max && s->pos < s->nfound) out[(*count)++] = s->found[s->pos++];
    return CKR_OK;
}

static CK_RV C_FindObjectsFinal_(CK_SESSION_HANDLE h)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    s->nfound = s->pos = 0;
    return CKR_OK;
}

static CK_RV C_GetAttributeValue_(CK_SESSION_HANDLE h, CK_OBJECT_HANDLE oh, CK_ATTRIBUTE *templ, CK_ULONG count)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    int pub; entry_t *e = object(s->slot, oh, &pub);
    if (!e) return CKR_OBJECT_HANDLE_INVALID;
    static unsigned char buf[4096];
    CK_RV rv = CKR_OK;
    for (CK_ULONG a = 0; a < count; a++) {
        long n = attr_value(e, pub, templ[a].type, buf);
        if (n < 0) {
            templ[a].ulValueLen = CK_UNAVAILABLE_INFORMATION;
            rv = n == -2 ? CKR_ATTRIBUTE_SENSITIVE : CKR_ATTRIBUTE_TYPE_INVALID;
        } else if (!templ[a].pValue) templ[a].ulValueLen = n;
        else if (templ[a].ulValueLen < (CK_ULONG)n) { templ[a].ulValueLen = CK_UNAVAILABLE_INFORMATION; rv = CKR_BUFFER_TOO_SMALL; }
        else { memcpy(templ[a].pValue, buf, n); templ[a].ulValueLen = n; }
    }
    return rv;
}

static CK_ATTRIBUTE *find_attr(CK_ATTRIBUTE *t, CK_ULONG n, CK_ATTRIBUTE_TYPE type)
{
    for (CK_ULONG i = 0; i < n; i++) if (t[i].type == type) return &t[i];
    return NULL;
}

static CK_RV C_GenerateKeyPair_(CK_SESSION_HANDLE h, CK_MECHANISM *m, CK_ATTRIBUTE *pubt, CK_ULONG npub,
                                CK_ATTRIBUTE *privt, CK_ULONG npriv, CK_OBJECT_HANDLE *hpub, CK_OBJECT_HANDLE *hpriv)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (m->mechanism != CKM_GOSTR3410_KEY_PAIR_GEN) return CKR_MECHANISM_INVALID;
    token_t *t = &toks[s->slot];
    if (!t->logged) return CKR_USER_NOT_LOGGED_IN;
    if (t->n >= MAX_OBJS) return CKR_DEVICE_MEMORY;
    CK_ATTRIBUTE *params = find_attr(pubt, npub, CKA_GOSTR3410_PARAMS);
    CK_ATTRIBUTE *hash = find_attr(pubt, npub, CKA_GOSTR3411_PARAMS);
    CK_ATTRIBUTE *id = find_attr(privt, npriv, CKA_ID), *label = find_attr(privt, npriv, CKA_LABEL);
    if (!id) id = find_attr(pubt, npub, CKA_ID);
    if (!label) label = find_attr(pubt, npub, CKA_LABEL);
    if (!params) return CKR_TEMPLATE_INCOMPLETE;
    int gost2012 = hash && hash->ulValueLen == sizeof(OID_HASH12) && !memcmp(hash->pValue, OID_HASH12, sizeof(OID_HASH12));
    /* the parameter set by its OID (1.2.643.2.2.35.x / 36.x) */
    const unsigned char *op = params->pValue;
    ASN1_OBJECT *o = d2i_ASN1_OBJECT(NULL, &op, (long)params->ulValueLen);
    if (!o) return CKR_DOMAIN_PARAMS_INVALID;
    char oid[64]; OBJ_obj2txt(oid, sizeof(oid), o, 1); ASN1_OBJECT_free(o);
    const char *set = !strcmp(oid, "1.2.643.2.2.35.1") ? "A" : !strcmp(oid, "1.2.643.2.2.35.2") ? "B" :
                      !strcmp(oid, "1.2.643.2.2.35.3") ? "C" : !strcmp(oid, "1.2.643.2.2.36.0") ? "XA" :
                      !strcmp(oid, "1.2.643.2.2.36.1") ? "XB" : NULL;
    if (!set) return CKR_DOMAIN_PARAMS_INVALID;
    EVP_PKEY *k = NULL;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_id(gost2012 ? NID_id_GostR3410_2012_256 : NID_id_GostR3410_2001, NULL);
    if (!ctx || EVP_PKEY_keygen_init(ctx) <= 0 || EVP_PKEY_CTX_ctrl_str(ctx, "paramset", set) <= 0 ||
        EVP_PKEY_keygen(ctx, &k) <= 0) { EVP_PKEY_CTX_free(ctx); return CKR_FUNCTION_FAILED; }
    EVP_PKEY_CTX_free(ctx);
    unsigned char *der = NULL;
    int n = i2d_PrivateKey(k, &der);
    if (n <= 0) { EVP_PKEY_free(k); return CKR_FUNCTION_FAILED; }
    pthread_mutex_lock(&lock);
    entry_t *e = &t->e[t->n];
    memset(e, 0, sizeof(*e));
    e->idlen = id ? (id->ulValueLen < sizeof(e->id) ? id->ulValueLen : sizeof(e->id)) : 0;
    if (id) memcpy(e->id, id->pValue, e->idlen);
    if (label) snprintf(e->label, sizeof(e->label), "%.*s", (int)label->ulValueLen, (char *)label->pValue);
    e->gost2012 = gost2012; e->pkey = k;
    e->der = malloc(n); memcpy(e->der, der, n); e->derlen = n;
    OPENSSL_free(der);
    FILE *f = fopen(t->path, "a");
    if (f) {
        fputs("key ", f); puthex(f, e->id, e->idlen); fprintf(f, " %d ", gost2012);
        puthex(f, e->der, e->derlen); fprintf(f, " %s\n", e->label); fclose(f);
    }
    *hpriv = s->slot * 1000 + t->n * 2 + 1;
    *hpub = *hpriv + 1;
    t->n++;
    pthread_mutex_unlock(&lock);
    return f ? CKR_OK : CKR_DEVICE_ERROR;
}

static CK_RV C_SignInit_(CK_SESSION_HANDLE h, CK_MECHANISM *m, CK_OBJECT_HANDLE key)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (m->mechanism != CKM_GOSTR3410) return CKR_MECHANISM_INVALID;
    int pub; entry_t *e = object(s->slot, key, &pub);
    if (!e || e->cert || pub) return CKR_KEY_HANDLE_INVALID;
    s->signKey = key; s->signing = 1;
    return CKR_OK;
}

static CK_RV C_Sign_(CK_SESSION_HANDLE h, unsigned char *data, CK_ULONG len, unsigned char *sig, CK_ULONG *siglen)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (!s->signing) return CKR_OPERATION_NOT_INITIALIZED;
    if (!sig) { *siglen = 64; return CKR_OK; }
    if (*siglen < 64) { *siglen = 64; return CKR_BUFFER_TOO_SMALL; }
    s->signing = 0;
    if (len != 32) return CKR_DATA_LEN_RANGE;
    int pub; entry_t *e = object(s->slot, s->signKey, &pub);
    if (!e) return CKR_KEY_HANDLE_INVALID;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(e->pkey, NULL);
    size_t n = 64;
    int ok = ctx && EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, sig, &n, data, len) > 0;
    EVP_PKEY_CTX_free(ctx);
    if (!ok) return CKR_FUNCTION_FAILED;
    *siglen = n;
    return CKR_OK;
}

static CK_RV C_DigestInit_(CK_SESSION_HANDLE h, CK_MECHANISM *m)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (m->mechanism == CKM_GOSTR3411) s->md = EVP_get_digestbyname("md_gost94");
    else if (m->mechanism == CKM_GOSTR3411_12_256) s->md = EVP_get_digestbyname("md_gost12_256");
    else return CKR_MECHANISM_INVALID;
    return s->md ? CKR_OK : CKR_FUNCTION_FAILED;
}

static CK_RV C_Digest_(CK_SESSION_HANDLE h, unsigned char *data, CK_ULONG len, unsigned char *out, CK_ULONG *outlen)
{
    session_t *s = session(h);
    if (!s) return CKR_SESSION_HANDLE_INVALID;
    if (!s->md) return CKR_OPERATION_NOT_INITIALIZED;
    if (!out) { *outlen = EVP_MD_size(s->md); return CKR_OK; }
    if (*outlen < (CK_ULONG)EVP_MD_size(s->md)) { *outlen = EVP_MD_size(s->md); return CKR_BUFFER_TOO_SMALL; }
    unsigned int n = 0;
    int ok = EVP_Digest(data, len, out, &n, s->md, NULL);
    s->md = NULL;
    if (!ok) return CKR_FUNCTION_FAILED;
    *outlen = n;
    return CKR_OK;
}

static CK_RV not_supported(void) { return CKR_FUNCTION_NOT_SUPPORTED; }

static CK_FUNCTION_LIST list;

CK_RV C_GetFunctionList(CK_FUNCTION_LIST_PTR_PTR out)
{
    /* every entry not written below answers CKR_FUNCTION_NOT_SUPPORTED */
    void **p = (void **)((char *)&list + sizeof(CK_VERSION) + (sizeof(void *) - sizeof(CK_VERSION) % sizeof(void *)) % sizeof(void *));
    while ((char *)p < (char *)&list + sizeof(list)) *p++ = (void *)not_supported;
    list.version.major = 2; list.version.minor = 20;
    list.C_Initialize = C_Initialize_;
    list.C_Finalize = C_Finalize_;
    list.C_GetFunctionList = C_GetFunctionList;
    list.C_GetSlotList = C_GetSlotList_;
    list.C_GetSlotInfo = C_GetSlotInfo_;
    list.C_GetTokenInfo = C_GetTokenInfo_;
    list.C_OpenSession = C_OpenSession_;
    list.C_CloseSession = C_CloseSession_;
    list.C_Login = C_Login_;
    list.C_Logout = C_Logout_;
    list.C_FindObjectsInit = C_FindObjectsInit_;
    list.C_FindObjects = C_FindObjects_;
    list.C_FindObjectsFinal = C_FindObjectsFinal_;
    list.C_GetAttributeValue = C_GetAttributeValue_;
    list.C_GenerateKeyPair = C_GenerateKeyPair_;
    list.C_SignInit = C_SignInit_;
    list.C_Sign = C_Sign_;
    list.C_DigestInit = C_DigestInit_;
    list.C_Digest = C_Digest_;
    *out = &list;
    return CKR_OK;
}
