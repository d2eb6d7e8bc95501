/*
 * String helpers in three groups: Encrypt and Decrypt wrap Windows DPAPI through ProtectedData,
 * turning UTF-8 text into Base64 ciphertext and back. Contains adds a comparison mode with rules
 * for blank input. OpenURL hands a string to the shell to open.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Draberia.Extensions
{
	internal static class StringExtensions
	{
		/// <summary>
		/// Decrypt only succeeds with the same entropy and scope used here; with CurrentUser scope,
		/// another user account cannot unprotect the data.
		/// </summary>
		internal static string Encrypt(this string clearText, byte[] entropy, DataProtectionScope scope)
		{
			if (clearText == null)
				throw new ArgumentNullException(nameof(clearText));

			var clearTextBytes = Encoding.UTF8.GetBytes(clearText);
			var encryptedData = ProtectedData.Protect(clearTextBytes, entropy, scope);

			return Convert.ToBase64String(encryptedData);
		}

		internal static string Decrypt(this string encryptedText, byte[] entropy, DataProtectionScope scope)
		{
			if (encryptedText == null)
				throw new ArgumentNullException(nameof(encryptedText));

			// Throws FormatException on invalid Base64, and Unprotect throws
			// CryptographicException when the data, entropy or scope do not match.
			var encryptedData = Convert.FromBase64String(encryptedText);
			var clearTextBytes = ProtectedData.Unprotect(encryptedData, entropy, scope);

			return Encoding.UTF8.GetString(clearTextBytes);
		}

		/// <summary>
		/// A blank source never matches, while a blank value always matches a non-blank source:
		/// ("abc", " ") gives true, but (" ", "a") gives false.
		/// </summary>
		internal static bool Contains(this string source, string value, StringComparison compareMode)
		{
			if (string.IsNullOrWhiteSpace(source))
				return false;

			if (string.IsNullOrWhiteSpace(value))
				return true;

			return source.IndexOf(value, compareMode) >= 0;
		}

		/// <summary>
		/// Uses shell execution so the string opens in its default handler; disposing the Process
		/// only frees its handle and does not close what was opened.
		/// </summary>
		internal static void OpenURL(this string url)
		{
			try
			{
				using (Process p = new Process())
				{
					p.StartInfo = new ProcessStartInfo(url)
					{
						UseShellExecute = true
					};
					p.Start();
				}
			}
			catch (Exception)
			{
				// Swallow Exception
			}
		}
	}
}
