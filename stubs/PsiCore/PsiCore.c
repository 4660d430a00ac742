/* Stand-in for the vendor's native PsiCore PKI library, which can't be had: only the functions
 * that PsiCertificateManager calls, written on OpenSSL 3. A store is a PEM file of certificates
 * and private keys encrypted as PKCS#8 under the store password. Every handle returned is a
 * reference that the caller frees with PsiRelease; objects hold references to what they contain. */
#include <stdatomic.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

enum { SESSION, STORE, RESULT, LIST, ITERATOR, ATTRIBUTE, CERTIFICATE };
enum { OK, BAD_HANDLE, NO_STORE, WRONG_PASSWORD, UNKNOWN_ATTRIBUTE, EXPORT_FAILED };

typedef struct Obj Obj;
struct Obj
{
    int kind, ok, code, connected, count, position, length, keyCount;
    atomic_int refs;
    Obj *ref;             /* store: its session; iterator: its list; result: what it made */
    Obj **items;          /* list and store: the objects (certificates) it holds */
    char *name, *text;    /* attribute: name and value; result: message; store: the file's text */
    unsigned char *value; /* result: exported bytes */
    X509 *certificate;
    EVP_PKEY **keys;      /* store: the private keys that PsiConnect decrypted */
};

static Obj *make(int kind)
{
    Obj *o = calloc(1, sizeof(Obj));
    o->kind = kind;
    atomic_init(&o->refs, 1);
    return o;
}

static Obj *hold(Obj *o)
{
    if (o)
        atomic_fetch_add(&o->refs, 1);
    return o;
}

static int is(Obj *o, int kind)
{
    return o && o->kind == kind;
}

static void append(Obj *list, Obj *o)
{
    list->items = realloc(list->items, (list->count + 1) * sizeof(Obj *));
    list->items[list->count++] = o;
}

static Obj *result(Obj *made, int code, const char *text)
{
    Obj *r = make(RESULT);
    r->ref = made;
    r->ok = code == OK;
    r->code = code;
    r->text = strdup(text);
    ERR_clear_error();
    return r;
}

static void forget(Obj *store)
{
    for (int i = 0; i < store->keyCount; i++)
        EVP_PKEY_free(store->keys[i]);
    free(store->keys);
    store->keys = NULL;
    store->keyCount = store->connected = 0;
}

void PsiRelease(Obj *o)
{
    if (!o || atomic_fetch_sub(&o->refs, 1) != 1)
        return;
    PsiRelease(o->ref);
    for (int i = 0; i < o->count; i++)
        PsiRelease(o->items[i]);
    forget(o);
    free(o->items);
    free(o->name);
    free(o->text);
    OPENSSL_free(o->value);
    X509_free(o->certificate);
    free(o);
}

/* Reads the store's PEM text: its certificates when password is NULL, else its keys under it. */
static int readStore(Obj *store, const char *password)
{
    BIO *bio = BIO_new_mem_buf(store->text, -1);
    char *name, *header;
    unsigned char *data;
    long length;
    int ok = 1;
    while (PEM_read_bio(bio, &name, &header, &data, &length))
    {
        const unsigned char *p = data;
        if (!password && strcmp(name, "CERTIFICATE") == 0)
        {
            Obj *certificate = make(CERTIFICATE);
            certificate->certificate = d2i_X509(NULL, &p, length);
            if (certificate->certificate)
                append(store, certificate);
            else
                PsiRelease(certificate);
        }
        else if (password && strcmp(name, "ENCRYPTED PRIVATE KEY") == 0)
        {
            X509_SIG *sealed = d2i_X509_SIG(NULL, &p, length);
            PKCS8_PRIV_KEY_INFO *info = sealed ? PKCS8_decrypt(sealed, password, strlen(password)) : NULL;
            EVP_PKEY *key = info ? EVP_PKCS82PKEY(info) : NULL;
            if (key)
            {
                store->keys = realloc(store->keys, (store->keyCount + 1) * sizeof(EVP_PKEY *));
                store->keys[store->keyCount++] = key;
            }
            ok = ok && key;
            X509_SIG_free(sealed);
            PKCS8_PRIV_KEY_INFO_free(info);
        }
        OPENSSL_free(name);
        OPENSSL_free(header);
        OPENSSL_free(data);
    }
    BIO_free(bio);
    ERR_clear_error();
    return ok;
}

static char *readFile(const char *file)
{
    FILE *f = fopen(file, "rb");
    char chunk[4096], *text = calloc(1, 1);
    size_t length = 0, got;
    if (!f)
    {
        free(text);
        return NULL;
    }
    while ((got = fread(chunk, 1, sizeof chunk, f)) > 0)
    {
        text = realloc(text, length + got + 1);
        memcpy(text + length, chunk, got);
        text[length += got] = 0;
    }
    if (ferror(f))
    {
        free(text);
        text = NULL;
    }
    fclose(f);
    return text;
}

Obj *PsiCreateSession(void)
{
    return result(make(SESSION), OK, "Session created");
}

Obj *PsiGetSession(Obj *r)
{
    return is(r, RESULT) && is(r->ref, SESSION) ? hold(r->ref) : NULL;
}

Obj *PsiGetStore(Obj *r)
{
    return is(r, RESULT) && is(r->ref, STORE) ? hold(r->ref) : NULL;
}

Obj *PsiGetCertificates(Obj *r)
{
    return is(r, RESULT) && is(r->ref, LIST) ? hold(r->ref) : NULL;
}

Obj *PsiOpenStore(Obj *session, const char *file)
{
    char message[512];
    char *text;
    Obj *store;
    if (!is(session, SESSION) || !file)
        return result(NULL, BAD_HANDLE, "No session or store file given");
    if (!(text = readFile(file)))
    {
        snprintf(message, sizeof message, "Cannot read the store file %s", file);
        return result(NULL, NO_STORE, message);
    }
    store = make(STORE);
    store->ref = hold(session);
    store->text = text;
    readStore(store, NULL);
    return result(store, OK, "Store opened");
}

Obj *PsiOpenDefaultStore(Obj *session)
{
    const char *file = getenv("PSI_DEFAULT_STORE");
    if (!file || !*file)
        return result(NULL, NO_STORE, "PSI_DEFAULT_STORE names no default store");
    return PsiOpenStore(session, file);
}

Obj *PsiConnect(Obj *store, const char *password)
{
    if (!is(store, STORE) || !password)
        return result(NULL, BAD_HANDLE, "No store or password given");
    forget(store);
    if (!readStore(store, password))
    {
        forget(store);
        return result(NULL, WRONG_PASSWORD, "The password does not open the store's private keys");
    }
    store->connected = 1;
    return result(NULL, OK, "Connected");
}

Obj *PsiDisconnect(Obj *store)
{
    if (!is(store, STORE))
        return result(NULL, BAD_HANDLE, "No store given");
    forget(store);
    return result(NULL, OK, "Disconnected");
}

int PsiIsConnected(Obj *store)
{
    return is(store, STORE) && store->connected;
}

Obj *PsiNewList(void)
{
    return make(LIST);
}

Obj *PsiNewAttribute(const char *name, const char *value)
{
    Obj *attribute = make(ATTRIBUTE);
    attribute->name = strdup(name ? name : "");
    attribute->text = strdup(value ? value : "");
    return attribute;
}

int PsiAdd(Obj *list, Obj *o)
{
    if (!is(list, LIST) || !o)
        return 0;
    append(list, hold(o));
    return 1;
}

Obj *PsiGetIterator(Obj *list)
{
    Obj *iterator = NULL;
    if (is(list, LIST))
    {
        iterator = make(ITERATOR);
        iterator->ref = hold(list);
    }
    return iterator;
}

int PsiHasNext(Obj *iterator)
{
    return is(iterator, ITERATOR) && iterator->position < iterator->ref->count;
}

Obj *PsiNext(Obj *iterator)
{
    return PsiHasNext(iterator) ? hold(iterator->ref->items[iterator->position++]) : NULL;
}

/* A name matches its whole RFC 2253 form ("CN=Alice,O=Example") or one of its parts ("CN=Alice"). */
static int matchName(X509_NAME *name, const char *value)
{
    BIO *bio = BIO_new(BIO_s_mem());
    char *text, *part, *end;
    int found;
    X509_NAME_print_ex(bio, name, 0, XN_FLAG_RFC2253);
    BIO_write(bio, "", 1);
    BIO_get_mem_data(bio, &text);
    found = strcmp(text, value) == 0;
    for (part = text; !found; part = end + 1)
    {
        for (end = part; *end && *end != ','; end += end[0] == '\\' && end[1] ? 2 : 1)
            ;
        found = strlen(value) == (size_t)(end - part) && strncmp(part, value, end - part) == 0;
        if (!*end)
            break;
    }
    BIO_free(bio);
    return found;
}

/* The SHA-1 of the DER certificate as upper-case hex pairs joined by ':'. */
static int matchFingerprint(X509 *certificate, const char *value)
{
    unsigned char digest[EVP_MAX_MD_SIZE];
    char hex[3 * EVP_MAX_MD_SIZE + 1] = "";
    unsigned int length = 0;
    X509_digest(certificate, EVP_sha1(), digest, &length);
    for (unsigned int i = 0; i < length; i++)
        sprintf(hex + 3 * i, i + 1 < length ? "%02X:" : "%02X", digest[i]);
    return strcmp(hex, value) == 0;
}

static const char *attributeNames[] = { "SHA-1 Fingerprint", "Subject", "Issuer" };

/* The attribute's place in attributeNames, or -1 when it is none of them. */
static int attributeIndex(Obj *attribute)
{
    for (int i = 0; is(attribute, ATTRIBUTE) && i < 3; i++)
        if (strcmp(attribute->name, attributeNames[i]) == 0)
            return i;
    return -1;
}

static int matches(X509 *certificate, Obj *attribute)
{
    switch (attributeIndex(attribute))
    {
    case 0:
        return matchFingerprint(certificate, attribute->text);
    case 1:
        return matchName(X509_get_subject_name(certificate), attribute->text);
    default:
        return matchName(X509_get_issuer_name(certificate), attribute->text);
    }
}

Obj *PsiFindCertificates(Obj *store, Obj *list)
{
    char message[512];
    Obj *found;
    if (!is(store, STORE) || !is(list, LIST))
        return result(NULL, BAD_HANDLE, "No store or attribute list given");
    for (int j = 0; j < list->count; j++)
    {
        Obj *a = list->items[j];
        if (attributeIndex(a) < 0)
        {
            snprintf(message, sizeof message, "Unknown attribute %s", is(a, ATTRIBUTE) ? a->name : "(not an attribute)");
            return result(NULL, UNKNOWN_ATTRIBUTE, message);
        }
    }
    found = make(LIST);
    for (int i = 0; i < store->count; i++)
    {
        int all = 1;
        for (int j = 0; j < list->count && all; j++)
            all = matches(store->items[i]->certificate, list->items[j]);
        if (all)
            append(found, hold(store->items[i]));
    }
    return result(found, OK, "Certificates found");
}

Obj *PsiExportCertificate(Obj *store, Obj *certificate)
{
    Obj *r;
    if (!is(store, STORE) || !is(certificate, CERTIFICATE))
        return result(NULL, BAD_HANDLE, "No store or certificate given");
    r = result(NULL, OK, "Certificate exported");
    r->length = i2d_X509(certificate->certificate, &r->value);
    return r;
}

Obj *PsiExportP12(Obj *store, Obj *certificate, const char *password)
{
    EVP_PKEY *key = NULL;
    PKCS12 *p12;
    Obj *r;
    if (!is(store, STORE) || !is(certificate, CERTIFICATE))
        return result(NULL, BAD_HANDLE, "No store or certificate given");
    for (int i = 0; store->connected && !key && i < store->keyCount; i++)
        if (X509_check_private_key(certificate->certificate, store->keys[i]))
            key = store->keys[i];
    ERR_clear_error();
    if (!(p12 = PKCS12_create(password, NULL, key, certificate->certificate, NULL, 0, 0, 0, 0, 0)))
        return result(NULL, EXPORT_FAILED, "The PKCS#12 could not be made");
    r = result(NULL, OK, "PKCS#12 exported");
    r->length = i2d_PKCS12(p12, &r->value);
    PKCS12_free(p12);
    return r;
}

int PsiGetValueLength(Obj *r)
{
    return is(r, RESULT) && r->value ? r->length : 0;
}

int PsiGetValue(Obj *r, unsigned char *buffer, int size)
{
    int length = PsiGetValueLength(r);
    if (length > size)
        length = size;
    if (!buffer || length <= 0)
        return 0;
    memcpy(buffer, r->value, length);
    return length;
}

int PsiIsCallSuccessful(Obj *r)
{
    return is(r, RESULT) && r->ok;
}

int PsiGetMessageCode(Obj *r)
{
    return is(r, RESULT) ? r->code : 0;
}

/* The message's length with its terminator, the size that PsiGetMessageText needs. */
int PsiGetMessageTextLength(Obj *r)
{
    return is(r, RESULT) ? (int)strlen(r->text) + 1 : 0;
}

int PsiGetMessageText(Obj *r, char *buffer, int size)
{
    if (!is(r, RESULT) || !buffer || size <= 0)
        return 0;
    snprintf(buffer, size, "%s", r->text);
    return (int)strlen(buffer);
}
