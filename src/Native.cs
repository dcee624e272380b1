/*
 * Signs a file with Authenticode using a certificate loaded from a password-protected certificate
 * file, and can then timestamp that signature. Both public Sign overloads go through SignWithCert.
 * SignWithCert loads the certificate, builds four native structures in unmanaged memory (subject
 * file, signer certificate, signature settings and key provider), and passes them to SignerSignEx.
 * If a timestamp URI was given, it then passes the same subject structure to SignerTimeStampEx.
 * Native failures come back as Win32Exception.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SignToolLibrary
{
	public static class Native
	{
		public static void Sign(string appPath, string certPath, SecureString certPassword)
		{
            // A null URI tells SignWithCert to skip the timestamp step, so this overload only
            // signs.
            SignWithCert(appPath, certPath, certPassword, null);
		}

        public static void Sign(string appPath, string certPath, SecureString certPassword, Uri timestampUri)
        {
            // Unlike the overload above, this one requires a timestamp URI, so null is rejected
            // here.
            if (timestampUri == null)
            {
                throw new ArgumentNullException(nameof(timestampUri));
            }

            // Only http and https URIs pass; for example, an ftp URI throws
            // ArgumentOutOfRangeException before any certificate is loaded.
            if (timestampUri.Scheme != Uri.UriSchemeHttp && timestampUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentOutOfRangeException(nameof(timestampUri));
            }

            SignWithCert(appPath, certPath, certPassword, timestampUri);
        }

        /// <summary>
        /// Runs the whole sign-then-timestamp sequence; every pointer built here is released in the
        /// finally block, whether or not signing succeeds.
        /// </summary>
        private static void SignWithCert(string appPath, string certPath, SecureString certPassword, Uri timestampUri)
        {
            // Each pointer starts as IntPtr.Zero so the finally block can tell which structures
            // were created before a failure.
            IntPtr pSignerCert = IntPtr.Zero;
            IntPtr pSubjectInfo = IntPtr.Zero;
            IntPtr pSignatureInfo = IntPtr.Zero;
            IntPtr pProviderInfo = IntPtr.Zero;

            try
            {
                //load the signing cert
                var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certPath, certPassword);

                //Initialize the subject info
                pSignerCert = CreateSignerCert(cert);
                // The builders are independent of each other, but all four must exist before
                // SignCode runs.
                pSubjectInfo = CreateSignerSubjectInfo(appPath);
                pSignatureInfo = CreateSignerSignatureInfo();
                // IntPtr.Zero comes back when the certificate has no usable private key, and that
                // zero is passed on to SignerSignEx as-is.
                pProviderInfo = GetProviderInfo(cert);

                // The context from signing is overwritten by the timestamp call and is not read
                // afterward.
                SafeNativeMethods.SIGNER_CONTEXT context;

                //sign the code
                SignCode(0, pSubjectInfo, pSignerCert, pSignatureInfo, pProviderInfo, out context);

                //timestamp
                if (timestampUri != null) 
                {
                    // Timestamping reuses the subject structure, so it acts on the same file that
                    // was just signed; it runs only after SignCode has returned without throwing.
                    TimeStampSignedCode(0, pSubjectInfo, timestampUri.AbsoluteUri, out context);
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // Errors from the managed crypto classes, such as a wrong certificate password,
                // are converted to a Win32Exception carrying their HRESULT, which matches what the
                // native failures throw.
                throw new System.ComponentModel.Win32Exception(Marshal.GetHRForException(ex));
            }
            finally
            {
                // Only pointers that were actually assigned are passed to DestroyStructure, with
                // the same struct type used when each was written; then the blocks they point to,
                // and each block itself, are freed.
                if (pSignerCert != IntPtr.Zero)
                {
                    var signerCert = (SafeNativeMethods.SIGNER_CERT)Marshal.PtrToStructure(pSignerCert, typeof(SafeNativeMethods.SIGNER_CERT));
                    Marshal.FreeHGlobal(signerCert.Union1.pCertStoreInfo);
                    Marshal.DestroyStructure(pSignerCert, typeof(SafeNativeMethods.SIGNER_CERT));
                    Marshal.FreeHGlobal(pSignerCert);
                }

                if (pSubjectInfo != IntPtr.Zero)
                {
                    var subjectInfo = (SafeNativeMethods.SIGNER_SUBJECT_INFO)Marshal.PtrToStructure(pSubjectInfo, typeof(SafeNativeMethods.SIGNER_SUBJECT_INFO));
                    var signerFile = (SafeNativeMethods.SIGNER_FILE_INFO)Marshal.PtrToStructure(subjectInfo.Union1.pSignerFileInfo, typeof(SafeNativeMethods.SIGNER_FILE_INFO));
                    Marshal.FreeHGlobal(signerFile.pwszFileName);
                    Marshal.FreeHGlobal(subjectInfo.Union1.pSignerFileInfo);
                    Marshal.FreeHGlobal(subjectInfo.pdwIndex);
                    Marshal.DestroyStructure(pSubjectInfo, typeof(SafeNativeMethods.SIGNER_SUBJECT_INFO));
                    Marshal.FreeHGlobal(pSubjectInfo);
                }

                if (pSignatureInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(pSignatureInfo, typeof(SafeNativeMethods.SIGNER_SIGNATURE_INFO));
                    Marshal.FreeHGlobal(pSignatureInfo);
                }

                if (pProviderInfo != IntPtr.Zero)
                {
                    var providerInfo = (SafeNativeMethods.SIGNER_PROVIDER_INFO)Marshal.PtrToStructure(pProviderInfo, typeof(SafeNativeMethods.SIGNER_PROVIDER_INFO));
                    Marshal.FreeHGlobal(providerInfo.pwszProviderName);
                    Marshal.FreeHGlobal(providerInfo.Union1.pwszKeyContainer);
                    Marshal.DestroyStructure(pProviderInfo, typeof(SafeNativeMethods.SIGNER_PROVIDER_INFO));
                    Marshal.FreeHGlobal(pProviderInfo);
                }
            }
        }

		/// <summary>
		/// Builds SIGNER_SUBJECT_INFO → SIGNER_FILE_INFO → UTF-16 path, each in its own unmanaged
		/// block, and returns the outer block.
		/// </summary>
		static IntPtr CreateSignerSubjectInfo(string pathToAssembly)
		{
			var subjectInfo = new SafeNativeMethods.SIGNER_SUBJECT_INFO();
			subjectInfo.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_SUBJECT_INFO));
			// The index slot gets its own 4-byte block; the boxed int 0 written into it sets the
			// index to zero.
			subjectInfo.pdwIndex = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)));
			Marshal.StructureToPtr(0, subjectInfo.pdwIndex, false);
			// This choice tells the native side to read the union as pSignerFileInfo, not as blob
			// info.
			subjectInfo.dwSubjectChoice = SafeNativeMethods.SIGNER_SUBJECT_FILE;

			var signerFile = new SafeNativeMethods.SIGNER_FILE_INFO();
			signerFile.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_FILE_INFO));
			signerFile.pwszFileName = Marshal.StringToHGlobalUni(pathToAssembly);
			// No file handle is supplied, so the file is identified only by its path.
			signerFile.hFile = IntPtr.Zero;

			subjectInfo.Union1 = new SafeNativeMethods.SIGNER_SUBJECT_INFO.SubjectChoiceUnion();
			subjectInfo.Union1.pSignerFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_FILE_INFO)));
			// The file-info block must be written before the outer struct is copied, because
			// StructureToPtr copies the pointer value held in the union.
			Marshal.StructureToPtr(signerFile, subjectInfo.Union1.pSignerFileInfo, false);

			IntPtr pSubjectInfo = Marshal.AllocHGlobal(Marshal.SizeOf(subjectInfo));
			Marshal.StructureToPtr(subjectInfo, pSubjectInfo, false);
			return pSubjectInfo;
		}

		/// <summary>
		/// Returns a SIGNER_CERT whose union points to a SIGNER_CERT_STORE_INFO holding a native
		/// certificate context made from the certificate's raw bytes.
		/// </summary>
		static IntPtr CreateSignerCert(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
		{
			var signerCert = new SafeNativeMethods.SIGNER_CERT();
			signerCert.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_CERT));
			signerCert.dwCertChoice = SafeNativeMethods.SIGNER_CERT_STORE;
			signerCert.Union1 = new SafeNativeMethods.SIGNER_CERT.SignerCertUnion();
			// The store-info memory is reserved first so its address is in the union; its contents
			// are filled in further down.
			signerCert.Union1.pCertStoreInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_CERT_STORE_INFO)));
			signerCert.hwnd = IntPtr.Zero;

			var certStoreInfo = new SafeNativeMethods.SIGNER_CERT_STORE_INFO();
			certStoreInfo.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_CERT_STORE_INFO));
			// A native certificate context is created from the DER bytes; GetRawCertData is called
			// twice, and the length comes from the second array.
			certStoreInfo.pSigningCert = SafeNativeMethods.CertCreateCertificateContext(SafeNativeMethods.X509_ENCODING_TYPE, cert.GetRawCertData(), cert.GetRawCertData().Length);
			certStoreInfo.dwCertPolicy = SafeNativeMethods.SIGNER_CERT_POLICY_CHAIN_NO_ROOT;
			certStoreInfo.hCertStore = IntPtr.Zero;

			// This must run before the outer struct is copied; otherwise the union would point to
			// memory that has not been filled in.
			Marshal.StructureToPtr(certStoreInfo, signerCert.Union1.pCertStoreInfo, false);

			IntPtr pSignerCert = Marshal.AllocHGlobal(Marshal.SizeOf(signerCert));
			Marshal.StructureToPtr(signerCert, pSignerCert, false);

			return pSignerCert;
		}

		/// <summary>
		/// Fixes the hash algorithm to SHA-256 and requests no extra authenticated or unauthenticated
		/// attributes.
		/// </summary>
		static IntPtr CreateSignerSignatureInfo()
		{
			var signatureInfo = new SafeNativeMethods.SIGNER_SIGNATURE_INFO();
			signatureInfo.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_SIGNATURE_INFO));
			signatureInfo.algidHash = SafeNativeMethods.ALG_ID.CALG_SHA_256;
			signatureInfo.dwAttrChoice = SafeNativeMethods.SIGNER_NO_ATTR;
			signatureInfo.pAttrAuthCode = IntPtr.Zero;
			signatureInfo.psAuthenticated = IntPtr.Zero;
			signatureInfo.psUnauthenticated = IntPtr.Zero;

			IntPtr pSignatureInfo = Marshal.AllocHGlobal(Marshal.SizeOf(signatureInfo));
			Marshal.StructureToPtr(signatureInfo, pSignatureInfo, false);

			return pSignatureInfo;
		}

        /// <summary>
        /// Describes where the certificate's private key lives (CSP name, type and key container)
        /// so the signer can find the key.
        /// </summary>
        static IntPtr GetProviderInfo(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            if (cert == null || !cert.HasPrivateKey) 
            {
                return IntPtr.Zero;
            }

            // A key that does not implement ICspAsymmetricAlgorithm makes this cast throw
            // InvalidCastException, which is not a CryptographicException, so SignWithCert's catch
            // does not convert it.
            var privateKey = (System.Security.Cryptography.ICspAsymmetricAlgorithm)cert.PrivateKey;
            if (privateKey == null)
            {
                return IntPtr.Zero;
            }

            var providerInfo = new SafeNativeMethods.SIGNER_PROVIDER_INFO();
            providerInfo.cbSize = (uint)Marshal.SizeOf(typeof(SafeNativeMethods.SIGNER_PROVIDER_INFO));
            providerInfo.pwszProviderName = Marshal.StringToHGlobalUni(privateKey.CspKeyContainerInfo.ProviderName);
            providerInfo.dwProviderType = (uint)privateKey.CspKeyContainerInfo.ProviderType;
            // This choice makes the native side read the union as a key container name, not as a
            // key file name; dwKeySpec is left at 0.
            providerInfo.dwPvkChoice = SafeNativeMethods.SIGNER_PRIVATE_KEY_CONTAINER;
            providerInfo.Union1 = new SafeNativeMethods.SIGNER_PROVIDER_INFO.SignerProviderUnion();
            providerInfo.Union1.pwszKeyContainer = Marshal.StringToHGlobalUni(privateKey.CspKeyContainerInfo.KeyContainerName);

            IntPtr pProviderInfo = Marshal.AllocHGlobal(Marshal.SizeOf(providerInfo));
            Marshal.StructureToPtr(providerInfo, pProviderInfo, false);
            return pProviderInfo;
        }

		/// <summary>
		/// A null timestamp URL is passed here, so signing and timestamping stay as separate calls.
		/// </summary>
		static void SignCode(uint dwFlags, IntPtr pSubjectInfo, IntPtr pSignerCert, IntPtr pSignatureInfo, IntPtr pProviderInfo, out SafeNativeMethods.SIGNER_CONTEXT signerContext)
		{
			// error codes: http://msdn.microsoft.com/en-us/library/ms537441.aspx
			int hr = SafeNativeMethods.SignerSignEx(
				dwFlags,
				pSubjectInfo,
				pSignerCert,
				pSignatureInfo,
                pProviderInfo,
                null,
                IntPtr.Zero,
				IntPtr.Zero,
				out signerContext
            );

            // Any value other than zero is the HRESULT from SignerSignEx and is thrown unchanged
            // as the Win32Exception error code.
            if (hr != SafeNativeMethods.ERROR_SUCCESS)
            {
                throw new System.ComponentModel.Win32Exception(hr);
            }
		}

        /// <summary>
        /// Adds a timestamp from the given URL to the signature already on the subject file; the
        /// file must be signed first.
        /// </summary>
        static void TimeStampSignedCode(uint dwFlags, IntPtr pSubjectInfo, string timestampUrl, out SafeNativeMethods.SIGNER_CONTEXT signerContext)
		{
			// error codes: http://msdn.microsoft.com/en-us/library/ms537441.aspx
			int hr = SafeNativeMethods.SignerTimeStampEx(
                dwFlags,
				pSubjectInfo,
                timestampUrl,
				IntPtr.Zero,
				IntPtr.Zero,
				out signerContext
            );

            // Same error handling as SignCode: a nonzero result is thrown as a Win32Exception.
            if (hr != SafeNativeMethods.ERROR_SUCCESS)
            {
                throw new System.ComponentModel.Win32Exception(hr);
            }
        }
	}
}
