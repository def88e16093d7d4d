/* Stand-in for the CryptoAPI CRL functions of CRYPT32.DLL that X509CrlUtils calls (CryptQueryObject,
 * CertAddCRLContextToStore, CertEnumCRLsInStore, CertDeleteCRLFromStore, CertNameToStr), built as
 * libCRYPT32.DLL.so for Mono on Linux; CRLs are parsed with OpenSSL's libcrypto.
 * Under Mono every X509Store's StoreHandle is zero, so this keeps one CRL store for the process, in
 * memory, and every add disposition adds. CryptQueryObject reads a binary (DER) CRL file only; its
 * CRL_INFO holds no signature algorithm parameters, CRL entries or extensions, which X509CrlUtils
 * does not read. CertNameToStr writes the X.500 form whatever string type is asked for. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <openssl/x509.h>
#include "../utf16.h"

#define CERT_QUERY_OBJECT_FILE 1
#define CERT_QUERY_CONTENT_FLAG_CRL (1 << 3)
#define CERT_QUERY_FORMAT_FLAG_BINARY (1 << 1)
#define ENCODING (0x00000001 | 0x00010000) /* X509_ASN_ENCODING | PKCS_7_ASN_ENCODING */
#define E_INVALIDARG ((int)0x80070057)
#define CRYPT_E_NO_MATCH ((int)0x80092009)
#define CRYPT_E_NOT_FOUND ((int)0x80092004)

/* the structures as X509CrlUtils declares them */
typedef struct
{
    uint32_t cbData;
    unsigned char *pbData;
} CRYPTOAPI_BLOB;

typedef struct
{
    uint32_t dwLowDateTime, dwHighDateTime;
} FILETIME;

typedef struct
{
    char *pszObjId;
    CRYPTOAPI_BLOB Parameters;
} CRYPT_ALGORITHM_IDENTIFIER;

typedef struct
{
    uint32_t dwVersion;
    CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
    CRYPTOAPI_BLOB Issuer;
    FILETIME ThisUpdate, NextUpdate;
    uint32_t cCRLEntry;
    void *rgCRLEntry;
    uint32_t cExtension;
    void *rgExtension;
} CRL_INFO;

typedef struct
{
    uint32_t dwCertEncodingType;
    unsigned char *pbCrlEncoded;
    uint32_t cbCrlEncoded;
    CRL_INFO *pCrlInfo;
    void *hCertStore;
} CRL_CONTEXT;

static CRL_CONTEXT **store;
static size_t store_count;

/* 100 ns ticks since 1601 UTC */
static FILETIME filetime(const ASN1_TIME *time)
{
    FILETIME result = { 0, 0 };
    struct tm tm;
    if (time && ASN1_TIME_to_tm(time, &tm))
    {
        uint64_t ticks = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
        result.dwLowDateTime = (uint32_t)ticks;
        result.dwHighDateTime = (uint32_t)(ticks >> 32);
    }
    return result;
}

/* a new context for a DER-encoded CRL, or NULL when the bytes are not one */
static CRL_CONTEXT *new_context(const unsigned char *der, long length)
{
    const unsigned char *read = der;
    X509_CRL *crl = d2i_X509_CRL(NULL, &read, length);
    const X509_ALGOR *algorithm;
    const ASN1_OBJECT *oid;
    char oid_text[128];
    CRL_CONTEXT *context;
    CRL_INFO *info;
    if (!crl)
        return NULL;
    context = calloc(1, sizeof *context);
    info = calloc(1, sizeof *info);
    context->dwCertEncodingType = ENCODING;
    context->pbCrlEncoded = malloc(length);
    memcpy(context->pbCrlEncoded, der, length);
    context->cbCrlEncoded = length;
    context->pCrlInfo = info;
    info->dwVersion = X509_CRL_get_version(crl);
    X509_CRL_get0_signature(crl, NULL, &algorithm);
    X509_ALGOR_get0(&oid, NULL, NULL, algorithm);
    OBJ_obj2txt(oid_text, sizeof oid_text, oid, 1);
    info->SignatureAlgorithm.pszObjId = strdup(oid_text);
    info->Issuer.cbData = i2d_X509_NAME(X509_CRL_get_issuer(crl), &info->Issuer.pbData);
    info->ThisUpdate = filetime(X509_CRL_get0_lastUpdate(crl));
    info->NextUpdate = filetime(X509_CRL_get0_nextUpdate(crl));
    X509_CRL_free(crl);
    return context;
}

int CryptQueryObject(int32_t dwObjectType, const uint16_t *pvObject, int32_t dwExpectedContentTypeFlags,
    int32_t dwExpectedFormatTypeFlags, int32_t dwFlags, void *pdwMsgAndCertEncodingType, void *pdwContentType,
    void *pdwFormatType, void *phCertStore, void *phMsg, CRL_CONTEXT **ppvContext)
{
    char path[4096];
    unsigned char *der;
    long length;
    FILE *file;
    if (dwObjectType != CERT_QUERY_OBJECT_FILE || !(dwExpectedContentTypeFlags & CERT_QUERY_CONTENT_FLAG_CRL)
        || !(dwExpectedFormatTypeFlags & CERT_QUERY_FORMAT_FLAG_BINARY) || !utf16_to_utf8(pvObject, path, sizeof path))
    {
        errno = E_INVALIDARG;
        return 0;
    }
    if (!(file = fopen(path, "rb")))
        return 0; /* errno ENOENT is ERROR_FILE_NOT_FOUND */
    fseek(file, 0, SEEK_END);
    length = ftell(file);
    rewind(file);
    der = malloc(length > 0 ? length : 1);
    length = fread(der, 1, length, file);
    fclose(file);
    *ppvContext = new_context(der, length);
    free(der);
    if (!*ppvContext)
        errno = CRYPT_E_NO_MATCH;
    return *ppvContext != NULL;
}

int CertAddCRLContextToStore(void *hCertStore, const CRL_CONTEXT *pCrlContext, int32_t dwAddDisposition, CRL_CONTEXT **ppStoreContext)
{
    CRL_CONTEXT *added = new_context(pCrlContext->pbCrlEncoded, pCrlContext->cbCrlEncoded);
    store = realloc(store, (store_count + 1) * sizeof *store);
    store[store_count++] = added;
    added->hCertStore = hCertStore;
    if (ppStoreContext)
        *ppStoreContext = added;
    return 1;
}

CRL_CONTEXT *CertEnumCRLsInStore(void *hCertStore, const CRL_CONTEXT *pPrevCrlContext)
{
    size_t next = 0;
    while (pPrevCrlContext && next < store_count && store[next++] != pPrevCrlContext)
        ;
    if (next < store_count)
        return store[next];
    errno = CRYPT_E_NOT_FOUND;
    return NULL;
}

int CertDeleteCRLFromStore(CRL_CONTEXT *pCrlContext)
{
    size_t i = 0;
    while (i < store_count && store[i] != pCrlContext)
        i++;
    if (i == store_count)
    {
        errno = CRYPT_E_NOT_FOUND;
        return 0;
    }
    memmove(store + i, store + i + 1, (--store_count - i) * sizeof *store);
    free(pCrlContext->pCrlInfo->SignatureAlgorithm.pszObjId);
    OPENSSL_free(pCrlContext->pCrlInfo->Issuer.pbData);
    free(pCrlContext->pCrlInfo);
    free(pCrlContext->pbCrlEncoded);
    free(pCrlContext);
    return 1;
}

/* The name's RDNs in their encoded order, as "C=AU, O=NEHTADemo, OU=SubCA"; returns the characters
   needed, NUL included, without a buffer, else the characters written into it. */
int CertNameToStr(int32_t dwCertEncodingType, const CRYPTOAPI_BLOB *pName, int32_t dwStrType, char *psz, int32_t csz)
{
    const unsigned char *read = pName->pbData;
    X509_NAME *name = d2i_X509_NAME(NULL, &read, pName->cbData);
    char text[4096] = "", type[128];
    size_t length = 0;
    int i;
    if (!name)
    {
        errno = CRYPT_E_NO_MATCH;
        return 0;
    }
    for (i = 0; i < X509_NAME_entry_count(name) && length < sizeof text; i++)
    {
        const X509_NAME_ENTRY *entry = X509_NAME_get_entry(name, i);
        const char *separator = i == 0 ? "" : X509_NAME_ENTRY_set(entry) == X509_NAME_ENTRY_set(X509_NAME_get_entry(name, i - 1)) ? " + " : ", ";
        unsigned char *value = NULL;
        int nid = OBJ_obj2nid(X509_NAME_ENTRY_get_object(entry));
        if (nid != NID_undef)
            snprintf(type, sizeof type, "%s", OBJ_nid2sn(nid));
        else
            OBJ_obj2txt(type, sizeof type, X509_NAME_ENTRY_get_object(entry), 1);
        ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(entry));
        length += snprintf(text + length, sizeof text - length, "%s%s=%s", separator, type, value ? (char *)value : "");
        OPENSSL_free(value);
    }
    X509_NAME_free(name);
    length = strlen(text);
    if (!psz || csz <= 0)
        return length + 1;
    if (length >= (size_t)csz)
        length = csz - 1;
    memcpy(psz, text, length);
    psz[length] = 0;
    return length + 1;
}
