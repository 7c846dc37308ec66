/*
 * Stand-in for fwpuclnt.dll (the user-mode calls of the Windows Filtering Platform), for running
 * the program under Mono on Linux (mapped by MiveNix.Core.dll.config). Only the Fwpm* functions
 * Driver/Fwp.cs declares, with the struct layouts declared there (those of the Windows headers).
 *
 * It keeps the providers, sublayers and filters it is given, shared by all engine handles of the
 * process, with the checks the real engine makes and its error codes: a key that exists already,
 * a missing provider or sublayer, a provider or sublayer still in use, a transaction already open
 * or not open. A transaction is rolled back on abort or when its handle closes (with whatever
 * other handles changed meanwhile, where the real engine makes them wait); what a dynamic session
 * added goes when its handle closes. FwpmSubLayerGetByKey0 returns the sublayer in one
 * block that FwpmFreeMemory0 frees. FwpmGetAppIdFromFileName0 checks that the file exists and
 * returns its path as given, in UTF-16 with the terminator (Windows returns the device path).
 *
 * With FWPUCLNT_STUB_STATE naming a file, the objects are written there after each change made
 * outside a transaction and at each commit, and read from it at FwpmEngineOpen0 whenever the
 * variable has changed since the last open (so at the first open of a process). What dynamic
 * sessions of an earlier process left is dropped on reading, so the file behaves as the system's
 * filters do, and a run (or a test) can read back what was placed.
 *
 * It cannot block or permit any traffic: nothing here touches the network. It does not check
 * administrator rights, keeps no provider data and no filter context, and checks no layer or
 * condition field keys.
 *
 * The state file has one line per object, fields separated by tabs:
 *   kind key owner id flags weight provider sublayer name description detail
 * kind is provider, sublayer or filter; owner the number of the engine handle of the dynamic
 * session that added it (0: none); id the filter id; weight the sublayer's weight; provider and
 * sublayer are keys (all zeros: none); name and description are UTF-8. A filter's detail reads
 *   layer=KEY weight=VALUE action=block|permit|0xN cond=FIELDKEY match=N VALUE cond=...
 * where a VALUE is empty, uint8:N, uint16:N, uint32:N, uint64:N, v4:ADDRESS/MASK,
 * v6:ADDRESS/PREFIX, blob:TEXT (a blob holding a UTF-16 string, such as an app id), hex:BYTES,
 * or typeN (other types, not read). Values are read as Windows reads them: the 8-bit to 32-bit
 * integers sit in the value itself; a uint64, a blob and the address-and-mask values are pointers
 * to their data (a null one is refused with E_INVALIDARG).
 */
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>
#include <sys/stat.h>

#define FWP_E_FILTER_NOT_FOUND 0x80320003u
#define FWP_E_PROVIDER_NOT_FOUND 0x80320005u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS 0x80320009u
#define FWP_E_IN_USE 0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Cu
#define FWP_E_TXN_IN_PROGRESS 0x8032000Du
#define E_INVALIDARG 0x80070057u
#define E_FILE_NOT_FOUND 0x80070002u
#define FWPM_SESSION_FLAG_DYNAMIC 1
#define FWP_ACTION_BLOCK 0x1001
#define FWP_ACTION_PERMIT 0x1002

typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { WCHAR *name, *description; } FWPM_DISPLAY_DATA0;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t addr, mask; } FWP_V4_ADDR_AND_MASK;
typedef struct { uint8_t addr[16]; uint8_t prefixLength; } FWP_V6_ADDR_AND_MASK;
typedef struct {
    int type;
    union {
        uint8_t uint8; uint16_t uint16; uint32_t uint32; uint64_t *uint64; FWP_BYTE_BLOB *byteBlob;
        FWP_V4_ADDR_AND_MASK *v4AddrMask; FWP_V6_ADDR_AND_MASK *v6AddrMask; void *pointer;
    };
} FWP_VALUE0;
typedef struct {
    GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags, txnWaitTimeoutInMSec, processId;
    void *sid; WCHAR *username; int kernelMode;
} FWPM_SESSION0;
typedef struct {
    GUID providerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; FWP_BYTE_BLOB providerData;
    WCHAR *serviceName;
} FWPM_PROVIDER0;
typedef struct {
    GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; uint16_t weight;
} FWPM_SUBLAYER0;
typedef struct { GUID fieldKey; int matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID filterType; } FWPM_ACTION0;
typedef struct {
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; GUID layerKey, subLayerKey; FWP_VALUE0 weight;
    uint32_t numFilterConditions; FWPM_FILTER_CONDITION0 *filterCondition; FWPM_ACTION0 action;
    union { uint64_t rawContext; GUID providerContextKey; }; GUID *reserved; uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;

enum { PROVIDER, SUBLAYER, FILTER };
static const char *const kinds[] = { "provider", "sublayer", "filter" };

struct obj {
    int kind, owner;
    GUID key, provider, sublayer;
    uint64_t id;
    uint32_t flags, weight;
    char *name, *desc, *detail;
};

struct engine { int number, dynamic; char *snapshot; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct obj *objs;
static size_t count;
static int engines;
static uint64_t next_id = 1;
static char *state_path;

/* ---- text */

static char *utf8_of(const WCHAR *s, size_t max)
{
    size_t len = 0;
    while (s && len < max && s[len]) len++;
    char *out = malloc(len * 3 + 1), *o = out;
    for (size_t i = 0; i < len; i++) {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < len && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x20) c = ' ';   /* keeps each object on one line of the state file */
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xc0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3f)); }
        else if (c < 0x10000) {
            *o++ = (char)(0xe0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3f)); *o++ = (char)(0x80 | (c & 0x3f));
        } else {
            *o++ = (char)(0xf0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3f));
            *o++ = (char)(0x80 | (c >> 6 & 0x3f)); *o++ = (char)(0x80 | (c & 0x3f));
        }
    }
    *o = 0;
    return out;
}

/* Writes s as UTF-16 with its terminator into out (when given); returns the units needed. */
static size_t utf16_of(const char *s, WCHAR *out)
{
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        if (more) c &= 0x3f >> more;
        for (; more && (*p & 0xc0) == 0x80; more--) c = c << 6 | (*p++ & 0x3f);
        if (c >= 0x10000) {
            if (out) { out[n] = (WCHAR)(0xd800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xdc00 + (c & 0x3ff)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n + 1;
}

static void guid_text(const GUID *g, char out[37])
{
    sprintf(out, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->Data1, g->Data2, g->Data3,
            g->Data4[0], g->Data4[1], g->Data4[2], g->Data4[3], g->Data4[4], g->Data4[5], g->Data4[6], g->Data4[7]);
}

static int guid_parse(const char *s, GUID *g)
{
    unsigned d[11];
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5],
               &d[6], &d[7], &d[8], &d[9], &d[10]) != 11) return 0;
    g->Data1 = d[0]; g->Data2 = (uint16_t)d[1]; g->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++) g->Data4[i] = (uint8_t)d[3 + i];
    return 1;
}

static int is_zero(const GUID *g)
{
    static const GUID zero;
    return !memcmp(g, &zero, sizeof zero);
}

/* Writes one FWP value; 0 when a value that points to its data points nowhere. */
static int value(FILE *out, const FWP_VALUE0 *v)
{
    char a[INET6_ADDRSTRLEN];
    int pointed = v->type == 4 || v->type == 12 || v->type == 256 || v->type == 257;
    if (pointed && !v->pointer) return 0;
    switch (v->type) {
    case 0: fputs("empty", out); break;
    case 1: fprintf(out, "uint8:%u", v->uint8); break;
    case 2: fprintf(out, "uint16:%u", v->uint16); break;
    case 3: fprintf(out, "uint32:%u", v->uint32); break;
    case 4: fprintf(out, "uint64:%llu", (unsigned long long)*v->uint64); break;
    case 12: {
        const FWP_BYTE_BLOB *b = v->byteBlob;
        if (b->size >= 2 && b->size % 2 == 0 && !b->data[b->size - 1] && !b->data[b->size - 2]) {
            char *text = utf8_of((const WCHAR *)b->data, b->size / 2 - 1);
            fprintf(out, "blob:%s", text);
            free(text);
        } else {
            fputs("hex:", out);
            for (uint32_t i = 0; i < b->size; i++) fprintf(out, "%02x", b->data[i]);
        }
        break;
    }
    case 256: {
        /* FWP_V4_ADDR_AND_MASK holds both in host byte order. */
        uint32_t address = htonl(v->v4AddrMask->addr), mask = htonl(v->v4AddrMask->mask);
        fprintf(out, "v4:%s/", inet_ntop(AF_INET, &address, a, sizeof a));
        fputs(inet_ntop(AF_INET, &mask, a, sizeof a), out);
        break;
    }
    case 257:
        fprintf(out, "v6:%s/%u", inet_ntop(AF_INET6, v->v6AddrMask->addr, a, sizeof a), v->v6AddrMask->prefixLength);
        break;
    default: fprintf(out, "type%d", v->type);
    }
    return 1;
}

/* The filter's layer, weight, action and conditions as one line; NULL for a bad value. */
static char *describe(const FWPM_FILTER0 *f)
{
    char *text, key[37];
    size_t len;
    int ok = 1;
    FILE *out = open_memstream(&text, &len);
    guid_text(&f->layerKey, key);
    fprintf(out, "layer=%s weight=", key);
    ok &= value(out, &f->weight);
    if (f->action.type == FWP_ACTION_BLOCK) fputs(" action=block", out);
    else if (f->action.type == FWP_ACTION_PERMIT) fputs(" action=permit", out);
    else fprintf(out, " action=0x%x", f->action.type);
    for (uint32_t i = 0; i < f->numFilterConditions; i++) {
        const FWPM_FILTER_CONDITION0 *c = &f->filterCondition[i];
        guid_text(&c->fieldKey, key);
        fprintf(out, " cond=%s match=%d ", key, c->matchType);
        ok &= value(out, &c->conditionValue);
    }
    fclose(out);
    if (!ok) { free(text); return NULL; }
    return text;
}

/* ---- the objects */

static struct obj *find(int kind, const GUID *key)
{
    for (size_t i = 0; i < count; i++)
        if (objs[i].kind == kind && !memcmp(&objs[i].key, key, sizeof *key)) return &objs[i];
    return NULL;
}

static int used_by(int kind, const GUID *key)
{
    for (size_t i = 0; i < count; i++) {
        const GUID *ref = kind == PROVIDER ? &objs[i].provider : &objs[i].sublayer;
        if (objs[i].kind > kind && !memcmp(ref, key, sizeof *key)) return 1;
    }
    return 0;
}

static struct obj *add(int kind, const GUID *key, int owner)
{
    objs = realloc(objs, (count + 1) * sizeof *objs);
    struct obj *o = &objs[count++];
    memset(o, 0, sizeof *o);
    o->kind = kind;
    o->key = *key;
    o->owner = owner;
    return o;
}

static void drop(struct obj *o)
{
    free(o->name); free(o->desc); free(o->detail);
    memmove(o, o + 1, (size_t)(&objs[count] - (o + 1)) * sizeof *o);
    count--;
}

static void save(FILE *f)
{
    fputs("# kind\tkey\towner\tid\tflags\tweight\tprovider\tsublayer\tname\tdescription\tdetail\n", f);
    for (size_t i = 0; i < count; i++) {
        const struct obj *o = &objs[i];
        char key[37], provider[37], sublayer[37];
        guid_text(&o->key, key); guid_text(&o->provider, provider); guid_text(&o->sublayer, sublayer);
        fprintf(f, "%s\t%s\t%d\t%llu\t%u\t%u\t%s\t%s\t%s\t%s\t%s\n", kinds[o->kind], key, o->owner,
                (unsigned long long)o->id, o->flags, o->weight, provider, sublayer, o->name, o->desc, o->detail);
    }
}

/* Replaces the objects with those read; keep_dynamic 0 drops what dynamic sessions added. */
static void load(FILE *f, int keep_dynamic)
{
    while (count) drop(&objs[count - 1]);
    char *line = NULL, *field[11];
    size_t cap = 0;
    ssize_t n;
    while ((n = getline(&line, &cap, f)) > 0) {
        if (line[n - 1] == '\n') line[n - 1] = 0;
        char *rest = line;
        int i = 0, kind = -1;
        while (i < 11 && rest) field[i++] = strsep(&rest, "\t");
        for (int k = 0; i == 11 && k < 3; k++) if (!strcmp(field[0], kinds[k])) kind = k;
        GUID key;
        if (kind < 0 || !guid_parse(field[1], &key) || (atoi(field[2]) && !keep_dynamic)) continue;
        struct obj *o = add(kind, &key, atoi(field[2]));
        o->id = strtoull(field[3], NULL, 10);
        o->flags = (uint32_t)strtoul(field[4], NULL, 10);
        o->weight = (uint32_t)strtoul(field[5], NULL, 10);
        guid_parse(field[6], &o->provider);
        guid_parse(field[7], &o->sublayer);
        o->name = strdup(field[8]); o->desc = strdup(field[9]); o->detail = strdup(field[10]);
        if (o->id >= next_id) next_id = o->id + 1;
    }
    free(line);
}

static void persist(void)
{
    if (!state_path) return;
    char *tmp = malloc(strlen(state_path) + 5);
    sprintf(tmp, "%s.tmp", state_path);
    FILE *f = fopen(tmp, "w");
    if (f) {
        save(f);
        if (!fclose(f)) rename(tmp, state_path);
    }
    free(tmp);
}

/* A change is written out at once, or at the commit of the transaction it belongs to. */
static uint32_t changed(struct engine *e)
{
    if (!e->snapshot) persist();
    return 0;
}

static struct obj *add_named(int kind, const GUID *key, struct engine *e, const FWPM_DISPLAY_DATA0 *d)
{
    struct obj *o = add(kind, key, e->dynamic ? e->number : 0);
    o->name = utf8_of(d->name, SIZE_MAX);
    o->desc = utf8_of(d->description, SIZE_MAX);
    o->detail = strdup("");
    return o;
}

/* ---- the calls, each under the lock */

static uint32_t engine_open(const FWPM_SESSION0 *session, struct engine **handle)
{
    const char *path = getenv("FWPUCLNT_STUB_STATE");
    if (path && !*path) path = NULL;
    if (path ? !state_path || strcmp(path, state_path) : state_path != NULL) {
        free(state_path);
        state_path = path ? strdup(path) : NULL;
        FILE *f = path ? fopen(path, "r") : NULL;
        if (f) { load(f, 0); fclose(f); }
        else while (count) drop(&objs[count - 1]);
    }
    struct engine *e = calloc(1, sizeof *e);
    e->number = ++engines;
    e->dynamic = session && (session->flags & FWPM_SESSION_FLAG_DYNAMIC);
    *handle = e;
    return 0;
}

static uint32_t txn_begin(struct engine *e)
{
    size_t len;
    if (e->snapshot) return FWP_E_TXN_IN_PROGRESS;
    FILE *f = open_memstream(&e->snapshot, &len);
    save(f);
    fclose(f);
    return 0;
}

static uint32_t txn_end(struct engine *e, int commit)
{
    if (!e->snapshot) return FWP_E_NO_TXN_IN_PROGRESS;
    if (!commit) {
        FILE *f = fmemopen(e->snapshot, strlen(e->snapshot), "r");
        load(f, 1);
        fclose(f);
    }
    free(e->snapshot);
    e->snapshot = NULL;
    if (commit) persist();
    return 0;
}

static uint32_t engine_close(struct engine *e)
{
    if (e->snapshot) txn_end(e, 0);
    if (e->dynamic) {
        for (size_t i = count; i-- > 0;)
            if (objs[i].owner == e->number) drop(&objs[i]);
        persist();
    }
    free(e);
    return 0;
}

static uint32_t provider_add(struct engine *e, const FWPM_PROVIDER0 *p)
{
    if (find(PROVIDER, &p->providerKey)) return FWP_E_ALREADY_EXISTS;
    add_named(PROVIDER, &p->providerKey, e, &p->displayData)->flags = p->flags;
    return changed(e);
}

static uint32_t sublayer_add(struct engine *e, const FWPM_SUBLAYER0 *s)
{
    if (find(SUBLAYER, &s->subLayerKey)) return FWP_E_ALREADY_EXISTS;
    if (s->providerKey && !find(PROVIDER, s->providerKey)) return FWP_E_PROVIDER_NOT_FOUND;
    struct obj *o = add_named(SUBLAYER, &s->subLayerKey, e, &s->displayData);
    o->flags = s->flags;
    o->weight = s->weight;
    if (s->providerKey) o->provider = *s->providerKey;
    return changed(e);
}

static uint32_t sublayer_get(const GUID *key, FWPM_SUBLAYER0 **out)
{
    const struct obj *o = find(SUBLAYER, key);
    if (!o) return FWP_E_SUBLAYER_NOT_FOUND;
    size_t names = utf16_of(o->name, NULL), descs = utf16_of(o->desc, NULL);
    FWPM_SUBLAYER0 *s = calloc(1, sizeof *s + sizeof(GUID) + (names + descs) * sizeof(WCHAR));
    GUID *provider = (GUID *)(s + 1);
    WCHAR *name = (WCHAR *)(provider + 1);
    s->subLayerKey = o->key;
    s->flags = o->flags;
    s->weight = (uint16_t)o->weight;
    utf16_of(o->name, name);
    utf16_of(o->desc, name + names);
    s->displayData.name = name;
    s->displayData.description = *o->desc ? name + names : NULL;
    if (!is_zero(&o->provider)) { *provider = o->provider; s->providerKey = provider; }
    *out = s;
    return 0;
}

static uint32_t filter_add(struct engine *e, const FWPM_FILTER0 *f, uint64_t *id)
{
    GUID key = f->filterKey;
    if (f->numFilterConditions && !f->filterCondition) return E_INVALIDARG;
    /* A filter given no key gets one from the engine. */
    while (is_zero(&key)) if (getrandom(&key, sizeof key, 0) < 0) return E_INVALIDARG;
    if (find(FILTER, &key)) return FWP_E_ALREADY_EXISTS;
    if (f->providerKey && !find(PROVIDER, f->providerKey)) return FWP_E_PROVIDER_NOT_FOUND;
    if (!is_zero(&f->subLayerKey) && !find(SUBLAYER, &f->subLayerKey)) return FWP_E_SUBLAYER_NOT_FOUND;
    char *detail = describe(f);
    if (!detail) return E_INVALIDARG;
    struct obj *o = add_named(FILTER, &key, e, &f->displayData);
    free(o->detail);
    o->detail = detail;
    o->flags = f->flags;
    o->sublayer = f->subLayerKey;
    if (f->providerKey) o->provider = *f->providerKey;
    o->id = next_id++;
    if (id) *id = o->id;
    return changed(e);
}

static uint32_t delete(struct engine *e, int kind, const GUID *key)
{
    static const uint32_t missing[] = { FWP_E_PROVIDER_NOT_FOUND, FWP_E_SUBLAYER_NOT_FOUND, FWP_E_FILTER_NOT_FOUND };
    struct obj *o = find(kind, key);
    if (!o) return missing[kind];
    if (kind != FILTER && used_by(kind, key)) return FWP_E_IN_USE;
    drop(o);
    return changed(e);
}

#define LOCKED(call) do { \
        pthread_mutex_lock(&lock); uint32_t r_ = (call); pthread_mutex_unlock(&lock); return r_; \
    } while (0)
#define CHECK(...) do { if (!(__VA_ARGS__)) return E_INVALIDARG; } while (0)

uint32_t FwpmEngineOpen0(const WCHAR *serverName, uint32_t authnService, void *authIdentity,
                         const FWPM_SESSION0 *session, void **engineHandle)
{
    (void)serverName; (void)authnService; (void)authIdentity;
    CHECK(engineHandle);
    LOCKED(engine_open(session, (struct engine **)engineHandle));
}

uint32_t FwpmEngineClose0(void *engine) { CHECK(engine); LOCKED(engine_close(engine)); }
uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags) { (void)flags; CHECK(engine); LOCKED(txn_begin(engine)); }
uint32_t FwpmTransactionCommit0(void *engine) { CHECK(engine); LOCKED(txn_end(engine, 1)); }
uint32_t FwpmTransactionAbort0(void *engine) { CHECK(engine); LOCKED(txn_end(engine, 0)); }

uint32_t FwpmProviderAdd0(void *engine, const FWPM_PROVIDER0 *provider, void *sd)
{
    (void)sd;
    CHECK(engine && provider);
    LOCKED(provider_add(engine, provider));
}

uint32_t FwpmProviderDeleteByKey0(void *engine, const GUID *key)
{
    CHECK(engine && key);
    LOCKED(delete(engine, PROVIDER, key));
}

uint32_t FwpmSubLayerAdd0(void *engine, const FWPM_SUBLAYER0 *subLayer, void *sd)
{
    (void)sd;
    CHECK(engine && subLayer);
    LOCKED(sublayer_add(engine, subLayer));
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const GUID *key)
{
    CHECK(engine && key);
    LOCKED(delete(engine, SUBLAYER, key));
}

uint32_t FwpmSubLayerGetByKey0(void *engine, const GUID *key, FWPM_SUBLAYER0 **subLayer)
{
    CHECK(engine && key && subLayer);
    LOCKED(sublayer_get(key, subLayer));
}

uint32_t FwpmFilterAdd0(void *engine, const FWPM_FILTER0 *filter, void *sd, uint64_t *id)
{
    (void)sd;
    CHECK(engine && filter);
    LOCKED(filter_add(engine, filter, id));
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const GUID *key)
{
    CHECK(engine && key);
    LOCKED(delete(engine, FILTER, key));
}

void FwpmFreeMemory0(void **p)
{
    if (p) { free(*p); *p = NULL; }
}

uint32_t FwpmGetAppIdFromFileName0(const WCHAR *fileName, FWP_BYTE_BLOB **appId)
{
    struct stat st;
    size_t n = 0;
    CHECK(fileName && appId);
    char *path = utf8_of(fileName, SIZE_MAX);
    int found = stat(path, &st) == 0;
    free(path);
    if (!found) return E_FILE_NOT_FOUND;
    while (fileName[n]) n++;
    n = (n + 1) * sizeof(WCHAR);
    FWP_BYTE_BLOB *b = malloc(sizeof *b + n);
    b->size = (uint32_t)n;
    b->data = (uint8_t *)(b + 1);
    memcpy(b->data, fileName, n);
    *appId = b;
    return 0;
}
