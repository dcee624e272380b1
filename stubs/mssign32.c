/*
 * Stand-in for Windows' Mssign32.dll and Crypt32.dll, so that SignToolLibrary runs under Mono on
 * Linux. It is not Windows' code: it exports only the three functions that src/SafeNativeMethods.cs
 * imports, reads the structures declared there (64-bit Windows layout), and does the signing and
 * timestamping by handing on to osslsigncode. stubs/stubs.targets compiles it into libMssign32.so
 * and libCrypt32.so beside the assemblies that load them.
 *
 * Windows finds the private key in the key container that SIGNER_PROVIDER_INFO names; under Mono a
 * key read from a PFX lives only inside the process. So this stand-in's key store is the folder
 * named by the environment variable SIGNER_KEYS, holding PEM private keys, and it takes the key
 * there that belongs to the signing certificate.
 */
#include <dirent.h>
#include <fcntl.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/x509.h>

typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define CALG_SHA_256 32780
#define E_FAIL ((int)0x80004005)
#define HRESULT_FILE_NOT_FOUND ((int)0x80070002)
#define NTE_BAD_ALGID ((int)0x80090008)
#define NTE_BAD_KEYSET ((int)0x80090016)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int)0x800B0003)

typedef struct { DWORD dwCertEncodingType; unsigned char *pbCertEncoded; DWORD cbCertEncoded; void *pCertInfo; void *hCertStore; } CERT_CONTEXT;
typedef struct { DWORD cbSize; const WCHAR *pwszFileName; void *hFile; } SIGNER_FILE_INFO;
typedef struct { DWORD cbSize; DWORD *pdwIndex; DWORD dwSubjectChoice; SIGNER_FILE_INFO *pSignerFileInfo; } SIGNER_SUBJECT_INFO;
typedef struct { DWORD cbSize; const CERT_CONTEXT *pSigningCert; DWORD dwCertPolicy; void *hCertStore; } SIGNER_CERT_STORE_INFO;
typedef struct { DWORD cbSize; DWORD dwCertChoice; SIGNER_CERT_STORE_INFO *pCertStoreInfo; void *hwnd; } SIGNER_CERT;
typedef struct { DWORD cbSize; DWORD algidHash; DWORD dwAttrChoice; void *pAttrAuthCode; void *psAuthenticated; void *psUnauthenticated; } SIGNER_SIGNATURE_INFO;

/* UTF-16 string from the caller, as UTF-8 for the file system and the command line. */
static char *utf8(const WCHAR *text)
{
	size_t length = 0;
	while (text[length])
		length++;
	char *in = (char *)text, *result = calloc(3 * length + 1, 1), *out = result;
	size_t inLeft = 2 * length, outLeft = 3 * length;
	iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
	iconv(cd, &in, &inLeft, &out, &outLeft);
	iconv_close(cd);
	return result;
}

static int no_password(char *buffer, int size, int rwflag, void *userdata)
{
	return 0;
}

/* Path of the PEM private key in SIGNER_KEYS that belongs to the certificate, or NULL. */
static char *find_key(X509 *cert)
{
	const char *folder = getenv("SIGNER_KEYS");
	DIR *dir = folder ? opendir(folder) : NULL;
	struct dirent *entry;
	char *found = NULL;
	while (dir && !found && (entry = readdir(dir))) {
		char *path = malloc(strlen(folder) + strlen(entry->d_name) + 2);
		sprintf(path, "%s/%s", folder, entry->d_name);
		FILE *file = fopen(path, "r");
		EVP_PKEY *key = file ? PEM_read_PrivateKey(file, NULL, no_password, NULL) : NULL;
		if (key && X509_check_private_key(cert, key))
			found = path;
		else
			free(path);
		EVP_PKEY_free(key);
		if (file)
			fclose(file);
	}
	if (dir)
		closedir(dir);
	ERR_clear_error();
	return found;
}

/* Copies the file at from over the file at to, keeping to's own permissions. */
static int replace(const char *from, const char *to)
{
	FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
	char buffer[65536];
	size_t n;
	int ok = out != NULL;
	while (ok && (n = fread(buffer, 1, sizeof buffer, in)) > 0)
		ok = fwrite(buffer, 1, n, out) == n;
	if (out && fclose(out))
		ok = 0;
	if (in)
		fclose(in);
	return ok;
}

/*
 * Runs osslsigncode with args, then -in FILE -out a new file in folder, and puts that file in FILE's
 * place. 1 when both worked.
 */
static int osslsigncode(const char *folder, const char *file, const char **args)
{
	char *argv[16], out[4096];
	int argc = 0, status;
	pid_t pid;
	argv[argc++] = "osslsigncode";
	while (*args)
		argv[argc++] = (char *)*args++;
	snprintf(out, sizeof out, "%s/signed", folder);
	argv[argc++] = "-in";
	argv[argc++] = (char *)file;
	argv[argc++] = "-out";
	argv[argc++] = out;
	argv[argc] = NULL;

	posix_spawn_file_actions_t actions;
	posix_spawn_file_actions_init(&actions);
	posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
	int started = posix_spawnp(&pid, "osslsigncode", &actions, NULL, argv, __environ) == 0;
	posix_spawn_file_actions_destroy(&actions);
	int ok = started && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0
		&& replace(out, file);
	unlink(out);
	return ok;
}

static char *make_folder(char *path)
{
	const char *tmp = getenv("TMPDIR");
	snprintf(path, 4096, "%s/signer.XXXXXX", tmp && *tmp ? tmp : "/tmp");
	return mkdtemp(path);
}

CERT_CONTEXT *CertCreateCertificateContext(DWORD encodingType, const unsigned char *encoded, DWORD length)
{
	const unsigned char *p = encoded;
	X509 *cert = d2i_X509(NULL, &p, length);
	if (!cert)
		return NULL;
	X509_free(cert);
	CERT_CONTEXT *context = calloc(1, sizeof *context);
	context->dwCertEncodingType = encodingType;
	context->pbCertEncoded = malloc(length);
	memcpy(context->pbCertEncoded, encoded, length);
	context->cbCertEncoded = length;
	return context;
}

int SignerSignEx(DWORD flags, SIGNER_SUBJECT_INFO *subject, SIGNER_CERT *signerCert, SIGNER_SIGNATURE_INFO *signature,
	void *provider, const WCHAR *timestampUrl, void *request, void *sipData, void **context)
{
	*context = NULL;
	char *file = utf8(subject->pSignerFileInfo->pwszFileName), *key = NULL, folder[4096], certPath[4200];
	const CERT_CONTEXT *certContext = signerCert->pCertStoreInfo->pSigningCert;
	const unsigned char *der = certContext->pbCertEncoded;
	X509 *cert = d2i_X509(NULL, &der, certContext->cbCertEncoded);
	struct stat info;
	int hr = 0;

	if (stat(file, &info) != 0)
		hr = HRESULT_FILE_NOT_FOUND;
	else if (!(key = find_key(cert)))
		hr = NTE_BAD_KEYSET;
	else if (signature->algidHash != CALG_SHA_256)
		hr = NTE_BAD_ALGID;
	else if (!make_folder(folder))
		hr = E_FAIL;
	else {
		snprintf(certPath, sizeof certPath, "%s/cert.pem", folder);
		FILE *pem = fopen(certPath, "w");
		int written = pem && PEM_write_X509(pem, cert);
		if ((pem && fclose(pem)) || !written)
			hr = E_FAIL;
		else {
			const char *args[] = { "sign", "-h", "sha256", "-certs", certPath, "-key", key, NULL };
			if (!osslsigncode(folder, file, args))
				hr = TRUST_E_SUBJECT_FORM_UNKNOWN;
		}
		unlink(certPath);
		rmdir(folder);
	}
	X509_free(cert);
	free(key);
	free(file);
	return hr;
}

int SignerTimeStampEx(DWORD flags, SIGNER_SUBJECT_INFO *subject, const WCHAR *timestampUrl, void *request, void *sipData,
	void **context)
{
	*context = NULL;
	char *file = utf8(subject->pSignerFileInfo->pwszFileName), *url = utf8(timestampUrl), folder[4096];
	int hr = E_FAIL;
	if (make_folder(folder)) {
		const char *args[] = { "add", "-t", url, NULL };
		if (osslsigncode(folder, file, args))
			hr = 0;
		rmdir(folder);
	}
	free(url);
	free(file);
	return hr;
}
