/* Stand-in for the native signer Signer64.dll, a Windows DLL that this machine can't have.
   It exports only the functions that PzpCSharpDll calls, with the signatures that
   src/Internal/AceSigner64.cs declares, and does their work with OpenSSL's libcrypto.
   Mono loads it as libSigner64.dll.so from beside PzpCSharpDll.dll (signer.targets builds it). */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include <openssl/pem.h>

/* A BSTR points at UTF-16 chars; Mono keeps their byte length in the 4 bytes before them and
   frees an out BSTR at that prefix. */
typedef uint16_t *BSTR;

static int16_t kodovaStranka = 1250;
static char posledniChyba[600] = "";
static STACK_OF(X509) *certy = NULL;
static X509_STORE *uloziste = NULL;

static uint32_t chyba(uint32_t kod, const char *text)
{
  unsigned long e = ERR_get_error();
  snprintf(posledniChyba, sizeof posledniChyba, "%s%s%s", text, e ? ": " : "", e ? ERR_error_string(e, NULL) : "");
  ERR_clear_error();
  return kod;
}

static void nazevKodovani(int16_t stranka, char *nazev)
{
  if (stranka > 28590 && stranka < 28600) { sprintf(nazev, "ISO-8859-%d", stranka - 28590); }
  else { sprintf(nazev, "CP%d", stranka); }
}

/* Converts n bytes between charsets into a new buffer ended by two zero bytes, or gives NULL. */
static char *preved(const char *z, const char *na, const char *vstup, size_t n, size_t *delka)
{
  iconv_t cd = iconv_open(na, z);
  if (cd == (iconv_t)-1) { return NULL; }
  size_t volno = n * 4 + 4;
  char *vystup = malloc(volno), *in = (char *)vstup, *out = vystup;
  size_t r = n ? iconv(cd, &in, &n, &out, &volno) : 0;
  iconv_close(cd);
  if (r == (size_t)-1) { free(vystup); return NULL; }
  *delka = out - vystup;
  out[0] = out[1] = 0;
  return vystup;
}

static char *zBstr(BSTR b, const char *kodovani, size_t *delka)
{
  return preved("UTF-16LE", kodovani, (const char *)b, b ? *(uint32_t *)((char *)b - 4) : 0, delka);
}

static BSTR naBstr(const char *utf8)
{
  size_t n;
  char *u = preved("UTF-8", "UTF-16LE", utf8, strlen(utf8), &n);
  char *b = malloc(4 + n + 2);
  *(uint32_t *)b = (uint32_t)n;
  memcpy(b + 4, u, n + 2);
  free(u);
  return (BSTR)(b + 4);
}

/* The message as bytes in the configured code page. */
static char *zprava(BSTR b, size_t *delka)
{
  char nazev[20];
  nazevKodovani(kodovaStranka, nazev);
  return zBstr(b, nazev, delka);
}

/* A signature in Base64 (whitespace and PEM armour lines are skipped) as CMS. */
static CMS_ContentInfo *nactiPodpis(BSTR podpis)
{
  size_t n, m = 0;
  char *text = zBstr(podpis, "UTF-8", &n);
  if (!text) { return NULL; }
  for (char *p = text; *p; p++)
  {
    if (*p == '-') { while (*p && *p != '\n') { p++; } if (!*p) { break; } }
    else if (strchr("+/=", *p) || (*p >= '0' && *p <= '9') || ((*p | 32) >= 'a' && (*p | 32) <= 'z')) { text[m++] = *p; }
  }
  unsigned char *der = malloc(m + 1);
  int d = m % 4 == 0 ? EVP_DecodeBlock(der, (unsigned char *)text, (int)m) : -1;
  const unsigned char *q = der;
  CMS_ContentInfo *cms = d > 0 ? d2i_CMS_ContentInfo(NULL, &q, d) : NULL;
  free(der);
  free(text);
  return cms;
}

uint32_t SetCfgCodePageNumberW(int16_t stranka)
{
  char nazev[20];
  nazevKodovani(stranka, nazev);
  iconv_t cd = iconv_open(nazev, "UTF-16LE");
  if (cd == (iconv_t)-1) { return chyba(1, "Nepodporovaná kódová stránka"); }
  iconv_close(cd);
  kodovaStranka = stranka;
  return 0;
}

uint32_t GetLastErrorStrW(BSTR *text)
{
  *text = naBstr(posledniChyba);
  return 0;
}

uint32_t SignDetachedW(BSTR zpravaW, BSTR *podpis, uint8_t eAddCerts)
{
  *podpis = NULL;
  const char *soubor = getenv("PZP_SIGNER_PEM");
  if (!soubor || !*soubor) { return chyba(2, "Není nastavena proměnná PZP_SIGNER_PEM se souborem klíče a certifikátu"); }
  FILE *f = fopen(soubor, "r");
  if (!f) { return chyba(3, "Soubor z PZP_SIGNER_PEM nelze číst"); }
  EVP_PKEY *klic = PEM_read_PrivateKey(f, NULL, NULL, NULL);
  rewind(f);
  X509 *cert = PEM_read_X509(f, NULL, NULL, NULL);
  fclose(f);
  size_t n;
  char *data = zprava(zpravaW, &n);
  uint32_t kod = 0;
  if (!klic || !cert) { kod = chyba(4, "Soubor z PZP_SIGNER_PEM nemá klíč a certifikát"); }
  else if (!data) { kod = chyba(5, "Zprávu nelze převést do kódové stránky"); }
  else
  {
    BIO *vstup = BIO_new_mem_buf(data, (int)n);
    CMS_ContentInfo *cms = CMS_sign(cert, klic, NULL, vstup, CMS_DETACHED | CMS_BINARY | (eAddCerts ? 0 : CMS_NOCERTS));
    unsigned char *der = NULL;
    int d = cms ? i2d_CMS_ContentInfo(cms, &der) : 0;
    if (d <= 0) { kod = chyba(6, "Podpis nelze vytvořit"); }
    else
    {
      char *b64 = malloc(4 * ((d + 2) / 3) + 1);
      EVP_EncodeBlock((unsigned char *)b64, der, d);
      *podpis = naBstr(b64);
      free(b64);
    }
    OPENSSL_free(der);
    CMS_ContentInfo_free(cms);
    BIO_free(vstup);
  }
  free(data);
  EVP_PKEY_free(klic);
  X509_free(cert);
  return kod;
}

uint32_t SetCertStorePemW(BSTR pem)
{
  size_t n;
  char *text = zBstr(pem, "UTF-8", &n);
  sk_X509_pop_free(certy, X509_free);
  X509_STORE_free(uloziste);
  certy = sk_X509_new_null();
  uloziste = X509_STORE_new();
  BIO *b = BIO_new_mem_buf(text ? text : "", text ? (int)n : 0);
  X509 *c;
  while ((c = PEM_read_bio_X509(b, NULL, NULL, NULL)))
  {
    sk_X509_push(certy, c);
    X509_STORE_add_cert(uloziste, c);
  }
  ERR_clear_error();
  BIO_free(b);
  free(text);
  return sk_X509_num(certy) ? 0 : chyba(7, "PEM neobsahuje žádný certifikát");
}

uint32_t VerifyDetachedW(BSTR podpis, BSTR zpravaW)
{
  if (!certy) { return chyba(8, "Úložiště certifikátů není nastaveno"); }
  CMS_ContentInfo *cms = nactiPodpis(podpis);
  size_t n;
  char *data = zprava(zpravaW, &n);
  uint32_t kod = 0;
  if (!cms) { kod = chyba(9, "Podpis nelze přečíst"); }
  else if (!data) { kod = chyba(5, "Zprávu nelze převést do kódové stránky"); }
  else
  {
    BIO *vstup = BIO_new_mem_buf(data, (int)n);
    if (CMS_verify(cms, certy, uloziste, vstup, NULL, CMS_BINARY) != 1) { kod = chyba(10, "Podpis neodpovídá zprávě nebo certifikátům úložiště"); }
    BIO_free(vstup);
  }
  free(data);
  CMS_ContentInfo_free(cms);
  return kod;
}

/* The issuer and serial number of the uiIndex-th signer of a signature. */
static CMS_ContentInfo *odesilatel(BSTR podpis, uint32_t index, X509_NAME **vydavatel, ASN1_INTEGER **cislo)
{
  CMS_ContentInfo *cms = nactiPodpis(podpis);
  STACK_OF(CMS_SignerInfo) *si = cms ? CMS_get0_SignerInfos(cms) : NULL;
  ASN1_OCTET_STRING *klicId;
  if (!si || (int)index >= sk_CMS_SignerInfo_num(si)
      || CMS_SignerInfo_get0_signer_id(sk_CMS_SignerInfo_value(si, (int)index), &klicId, vydavatel, cislo) != 1 || !*cislo)
  {
    CMS_ContentInfo_free(cms);
    return NULL;
  }
  return cms;
}

uint32_t GetSignedMessageSenderSignatureCertSNW(BSTR podpis, uint32_t index, BSTR *sn)
{
  X509_NAME *vydavatel;
  ASN1_INTEGER *cislo;
  *sn = NULL;
  CMS_ContentInfo *cms = odesilatel(podpis, index, &vydavatel, &cislo);
  if (!cms) { return chyba(11, "Podpis nemá odesílatele s tímto indexem"); }
  int n = ASN1_STRING_length(cislo);
  const unsigned char *d = ASN1_STRING_get0_data(cislo);
  char *text = calloc(3 * n + 1, 1);
  for (int i = 0; i < n; i++) { sprintf(text + 3 * i, i + 1 < n ? "%02X " : "%02X", d[i]); }
  *sn = naBstr(text);
  free(text);
  CMS_ContentInfo_free(cms);
  return 0;
}

uint32_t GetSignedMessageSenderSignatureCertIssuerStrX500W(BSTR podpis, uint32_t index, BSTR *idn)
{
  X509_NAME *vydavatel;
  ASN1_INTEGER *cislo;
  *idn = NULL;
  CMS_ContentInfo *cms = odesilatel(podpis, index, &vydavatel, &cislo);
  if (!cms) { return chyba(11, "Podpis nemá odesílatele s tímto indexem"); }
  BIO *b = BIO_new(BIO_s_mem());
  X509_NAME_print_ex(b, vydavatel, 0, (XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB & ~XN_FLAG_SEP_MASK) | XN_FLAG_SEP_CPLUS_SPC);
  BIO_write(b, "", 1);
  char *text;
  BIO_get_mem_data(b, &text);
  *idn = naBstr(text);
  BIO_free(b);
  CMS_ContentInfo_free(cms);
  return 0;
}
