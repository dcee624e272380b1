/*
 * Declares the Mssign32 and Crypt32 entry points, the constants that choose union members and
 * options, and sequential struct layouts for the native signing structures. Native fills these
 * structs, copies them into unmanaged memory with StructureToPtr, and passes the pointers to the
 * imports, so field order and size here must match the native definitions.
 */
using System;
using System.Runtime.InteropServices;

namespace SignToolLibrary
{
	static class SafeNativeMethods
	{
		#region Mssign32.dll

		/// <summary>
		/// CharSet.Unicode marshals the timestamp string as UTF-16; the int return is an HRESULT,
		/// zero on success.
		/// </summary>
		[DllImport("Mssign32.dll", EntryPoint = "SignerSignEx", CharSet = CharSet.Unicode, SetLastError = true)]
		public static extern int SignerSignEx(uint dwFlags, IntPtr pSubjectInfo, IntPtr pSignerCert, IntPtr pSignatureInfo, IntPtr pProviderInfo, string pwszHttpTimeStamp, IntPtr psRequest, IntPtr pSipData, out SIGNER_CONTEXT ppSignerContext);

		[DllImport("Mssign32.dll", EntryPoint = "SignerTimeStampEx", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SignerTimeStampEx(uint dwFlags, IntPtr pSubjectInfo, string pwszHttpTimeStamp, IntPtr psRequest, IntPtr pSipData, out SIGNER_CONTEXT ppSignerContext);

		#endregion Mssign32.dll

		#region Crypt32.dll

		/// <summary>
		/// Returns a pointer to a native certificate context built from encoded bytes, or
		/// IntPtr.Zero if it fails.
		/// </summary>
		[DllImport("Crypt32.dll", EntryPoint = "CertCreateCertificateContext", CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
		public static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded);

		#endregion Windows Crypt32.dll

		#region errors and constants

		public const uint SIGNER_SUBJECT_FILE = 1;
		public const uint SIGNER_CERT_STORE = 2;
		public const uint SIGNER_NO_ATTR = 0;


		#region flags

		public const uint ERROR_SUCCESS = 0;

		/// <summary>
		/// C# constants may be defined after they are used; here 0x00010000 | 0x00000001 gives
		/// 0x00010001.
		/// </summary>
		public const int X509_ENCODING_TYPE = PKCS_7_ASN_ENCODING | CRYPT_ASN_ENCODING;
		public const int PKCS_7_ASN_ENCODING = 0x00010000;
		public const int CRYPT_ASN_ENCODING = 0x00000001;
		/// <summary>
		/// Tells the signer to read SignerProviderUnion as pwszKeyContainer.
		/// </summary>
		public const uint SIGNER_PRIVATE_KEY_CONTAINER = 2;
		public const uint SIGNER_CERT_POLICY_CHAIN_NO_ROOT = 2;

		public class ALG_ID
		{
			public const uint CALG_SHA_1 = 32772;
			public const uint CALG_SHA_256 = 32780;
		}

		#endregion flags

		#endregion errors and constants

        #region signing structures



		/// <summary>
		/// Every signing struct starts with cbSize, which Native sets to the struct's own marshaled
		/// size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SIGNER_SUBJECT_INFO
		{
			public uint cbSize;
			public IntPtr pdwIndex;
			public uint dwSubjectChoice;
			public SubjectChoiceUnion Union1;

			/// <summary>
			/// Explicit layout with every field at offset 0 models a C union: the fields share one
			/// pointer slot, and dwSubjectChoice decides which meaning applies.
			/// </summary>
			[StructLayout(LayoutKind.Explicit)]
			internal struct SubjectChoiceUnion
			{
				[FieldOffset(0)]
				public IntPtr pSignerFileInfo; // PSIGNER_FILE_INFO;
				[FieldOffset(0)]
				public IntPtr pSignerBlobInfo; // PSIGNER_BLOB_INFO;
			}
		};


		[StructLayout(LayoutKind.Sequential)]
		public struct SIGNER_FILE_INFO
		{
			public uint cbSize;
			public IntPtr pwszFileName;
			public IntPtr hFile;
		}

		/// <summary>
		/// dwCertChoice decides which SignerCertUnion field applies; SIGNER_CERT_STORE selects
		/// pCertStoreInfo.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct SIGNER_CERT
		{
			public uint cbSize;
			public uint dwCertChoice; // dwCertChoice; // type of pCertStoreInfo
			public SignerCertUnion Union1;
			public IntPtr hwnd;             // window handle

			[StructLayout(LayoutKind.Explicit)]
			internal struct SignerCertUnion
			{
				[FieldOffset(0)]
				public IntPtr pwszSpcFile;
				[FieldOffset(0)]
				public IntPtr pCertStoreInfo;      // PSIGNER_CERT_STORE_INFO
				[FieldOffset(0)]
				public IntPtr pSpcChainInfo;       // PSIGNER_SPC_CHAIN_INFO
			}
		};

		[StructLayout(LayoutKind.Sequential)]
		public struct SIGNER_CERT_STORE_INFO
		{
			public uint cbSize;
			public IntPtr pSigningCert;      // PCCERT_CONTEXT
			public uint dwCertPolicy;
			public IntPtr hCertStore;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct SIGNER_SIGNATURE_INFO
		{
			public uint cbSize;
			public uint algidHash;
			public uint dwAttrChoice;
			public IntPtr pAttrAuthCode;
			public IntPtr psAuthenticated;
			public IntPtr psUnauthenticated;
		}

        [StructLayout(LayoutKind.Sequential)]
        public struct SIGNER_PROVIDER_INFO
        {
            public uint cbSize;
            public IntPtr pwszProviderName;
            public uint dwProviderType;
            /// <summary>
            /// Native never sets this field, so it stays 0.
            /// </summary>
            public uint dwKeySpec;
            public uint dwPvkChoice;
            public SignerProviderUnion Union1;

			[StructLayout(LayoutKind.Explicit)]
			internal struct SignerProviderUnion
			{
				[FieldOffset(0)]
				public IntPtr pwszPvkFileName;
				[FieldOffset(0)]
				public IntPtr pwszKeyContainer;
			}
		};

        /// <summary>
        /// Filled by the out parameter of both imports; Native does not read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SIGNER_CONTEXT
        {
            public uint cbSize;
            public uint cbBlob;
            public IntPtr pbBlob;
        };

		#endregion signing structs
	}
}
