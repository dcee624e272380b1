/*
 * Tests of both jobs through Native.Sign, as the example calls it, with the stand-ins of stubs/:
 * the native signer (built beside this assembly) and the timestamp server. The test certificate,
 * its PFX and its key in the SIGNER_KEYS store are made with openssl when the class starts.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using Xunit;

namespace SignToolLibrary.Tests
{
	/// <summary>
	/// xUnit creates one instance of this fixture for the SignTests class, shares it across every
	/// test there, and disposes it afterwards, so all files live under one Folder.
	/// </summary>
	public sealed class TestCertificate : IDisposable
	{
		public const string Password = "test-password";
		/// <summary>
		/// A fresh GUID in "N" form gives each fixture its own temporary folder, so separate runs
		/// do not overwrite each other's keys or signed copies.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "signtool-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// The order matters: openssl writes into keys/ and other-keys/, so both must exist first,
		/// and the export step needs cert.pem and signer.pem from the step before.
		/// </summary>
		public TestCertificate()
		{
			Directory.CreateDirectory(Path.Combine(Folder, "keys"));
			Directory.CreateDirectory(Path.Combine(Folder, "other-keys"));
			SignTests.Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=SignToolLibraryTest -keyout keys/signer.pem -out cert.pem", Folder);
			SignTests.Run("openssl", "pkcs12 -export -legacy -in cert.pem -inkey keys/signer.pem -out test.pfx -passout pass:" + Password, Folder);
			// This key is unrelated to the certificate; a later test points SIGNER_KEYS here to
			// make key lookup fail.
			SignTests.Run("openssl", "genpkey -algorithm RSA -out other-keys/other.pem", Folder);
			// The variable is set for the whole process, so every test in the class sees it until
			// one changes it.
			Environment.SetEnvironmentVariable("SIGNER_KEYS", Path.Combine(Folder, "keys"));
		}

		public string PathOf(string name) => Path.Combine(Folder, name);

		/// <summary>
		/// Recursive delete also removes every signed copy the tests made.
		/// </summary>
		public void Dispose() => Directory.Delete(Folder, true);
	}

	public class SignTests : IClassFixture<TestCertificate>
	{
		readonly TestCertificate certificate;

		public SignTests(TestCertificate certificate) => this.certificate = certificate;

		/// <summary>Runs a program to its end; returns its standard output, and fails the test when it exits non-zero.</summary>
		public static string Run(string program, string arguments, string folder)
		{
			// Shell execution is off because redirecting the streams requires it; both streams are
			// captured so a failure message can show them.
			var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				// ExitCode can only be read after the process has ended.
				process.WaitForExit();
				Assert.True(process.ExitCode == 0, program + " " + arguments + " failed:\n" + output);
				return output;
			}
		}

		static SecureString Secure(string text)
		{
			var secure = new SecureString();
			foreach (char c in text)
			{
				secure.AppendChar(c);
			}
			return secure;
		}

		/// <summary>A copy of a PE file that the build makes: this library's own assembly.</summary>
		string CopyOfAssembly(string name)
		{
			string copy = certificate.PathOf(name);
			// Each test signs its own copy, so signing never alters the built assembly; true
			// overwrites a copy left by an earlier test.
			File.Copy(typeof(Native).Assembly.Location, copy, true);
			return copy;
		}

		/// <summary>
		/// A null URI selects the overload without timestamping, the same choice the example makes.
		/// </summary>
		void Sign(string file, Uri timestampUri = null)
		{
			string pfx = certificate.PathOf("test.pfx");
			if (timestampUri == null)
			{
				Native.Sign(file, pfx, Secure(TestCertificate.Password));
			}
			else
			{
				Native.Sign(file, pfx, Secure(TestCertificate.Password), timestampUri);
			}
		}

		[Fact]
		public void Sign_LeavesFileSignedByTheTestCertificate()
		{
			string file = CopyOfAssembly("signed.exe");

			Sign(file);

			// Running in Folder lets the relative paths cert.pem and signed.exe resolve.
			string report = Run("osslsigncode", "verify -CAfile cert.pem -in signed.exe", certificate.Folder);
			Assert.Contains("Subject: /CN=SignToolLibraryTest", report);
			Assert.Contains("Message digest algorithm: SHA256", report);
			Assert.Contains("Signature verification: ok", report);
		}

		[Fact]
		public void Sign_WithTimestampUri_LeavesFileTimestampedByTheServer()
		{
			string file = CopyOfAssembly("timestamped.exe");
			// Port 0 leaves the port choice to the server, which reports its URL on standard
			// output; verify later reads tsa.pem from the fixture folder.
			var server = Process.Start(new ProcessStartInfo("python3", "stubs/timestamp_server.py 0 " + certificate.PathOf("tsa.pem"))
			{
				WorkingDirectory = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../")),
				UseShellExecute = false,
				RedirectStandardOutput = true,
			});
			try
			{
				// ReadLine blocks until the server prints its first line, which then becomes the
				// timestamp URI.
				Sign(file, new Uri(server.StandardOutput.ReadLine()));
			}
			finally
			{
				// Killing the server in finally stops it outliving a Sign call that throws.
				server.Kill();
			}

			string report = Run("osslsigncode", "verify -CAfile cert.pem -TSA-CAfile tsa.pem -in timestamped.exe", certificate.Folder);
			Assert.Contains("Subject: /CN=SignToolLibraryTest", report);
			Assert.Contains("Timestamp Server Signature verification: ok", report);
			Assert.Contains("Subject: /CN=Timestamp Stand-in", report);
		}

		[Fact]
		public void Sign_RejectsBadTimestampUrisBeforeReadingTheCertificate_AndAWrongPassword()
		{
			var password = Secure(TestCertificate.Password);
			string missingPfx = certificate.PathOf("missing.pfx");

			// missing.pfx does not exist, so these exceptions show that the URI is checked before
			// the PFX is opened: null gives ArgumentNullException and an ftp scheme gives
			// ArgumentOutOfRangeException.
			Assert.Throws<ArgumentNullException>(() => Native.Sign("any.exe", missingPfx, password, null));
			Assert.Throws<ArgumentOutOfRangeException>(() => Native.Sign("any.exe", missingPfx, password, new Uri("ftp://127.0.0.1/")));
			Assert.Throws<Win32Exception>(() => Native.Sign(CopyOfAssembly("any.exe"), certificate.PathOf("test.pfx"), Secure("wrong")));
		}

		[Fact]
		public void Sign_NativeFailuresThrowWin32ExceptionWithTheirCode()
		{
			string notPe = certificate.PathOf("notes.txt");
			File.WriteAllText(notPe, "no PE file");
			// Port 0 lets the system pick a free port; stopping the listener leaves that port with
			// nothing answering.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int silentPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			var notPeError = Assert.Throws<Win32Exception>(() => Sign(notPe));
			// The code exceeds int.MaxValue, so it is cast unchecked to compare with the signed
			// NativeErrorCode.
			Assert.Equal(unchecked((int)0x800B0003), notPeError.NativeErrorCode);
			Assert.Throws<Win32Exception>(() => Sign(CopyOfAssembly("unstamped.exe"), new Uri("http://127.0.0.1:" + silentPort + "/")));

			// Without the signer's key here, signing must fail; finally restores the folder so
			// tests that share the fixture still find the key.
			Environment.SetEnvironmentVariable("SIGNER_KEYS", certificate.PathOf("other-keys"));
			try
			{
				var noKeyError = Assert.Throws<Win32Exception>(() => Sign(CopyOfAssembly("unsigned.exe")));
				Assert.Equal(unchecked((int)0x80090016), noKeyError.NativeErrorCode);
			}
			finally
			{
				Environment.SetEnvironmentVariable("SIGNER_KEYS", certificate.PathOf("keys"));
			}
		}
	}
}
