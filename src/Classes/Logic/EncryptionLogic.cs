/*
 * Encrypts and decrypts strings with DES and PKCS7 padding. The key is the ASCII bytes of the
 * "encryptionKey" app setting, and the IV comes from a caller-supplied string. Encrypt turns UTF-8
 * text into Base64 ciphertext, and Decrypt reverses it. Null or empty input gives an empty string
 * in both directions. The same initVector must be passed to both calls for a round trip.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VisualCronWebClient.Classes.Logic
{
	public static class EncryptionLogic
	{
		/// <summary>
		/// Read from configuration on every access. A missing setting throws, and DES needs exactly
		/// 8 key bytes, so any other length fails when the encryptor or decryptor is created.
		/// </summary>
		static byte[] EncryptionPassword
		{
			get
			{
				// get encryption key
				string password = ConfigurationManager.AppSettings["encryptionKey"];
				if (password==null) throw new ArgumentNullException("AppSettings[\"encryptionKey\"]");

				// convert to ascii bytes
				return Encoding.ASCII.GetBytes(password);
			}
		}

		#region Encrypt().

		public static string Encrypt(string originalString, string initVector)
		{
			// streams will throw on null input, so bail here
			if (string.IsNullOrEmpty(originalString)) return(string.Empty);

			string s;
			// The IV is the last 8 characters upper-cased, so "abcdefghij" gives "CDEFGHIJ" and
			// case is ignored. A null string or one shorter than 8 characters falls back to the
			// key bytes.
			byte[] iv = GetInitialVector(initVector);
			using (DESCryptoServiceProvider k = new DESCryptoServiceProvider())
			{
				k.Padding = PaddingMode.PKCS7;

				// string => stream => encrypt => return value
				MemoryStream ms = new MemoryStream();
				try
				{
					// encrypt
					CryptoStream me = new CryptoStream(ms, k.CreateEncryptor(EncryptionPassword, iv), CryptoStreamMode.Write);
					byte[] input = Encoding.UTF8.GetBytes(originalString);
					me.Write(input, 0, input.Length);
					// Writes the padded final block; without it the last partial block would be
					// missing from ms.
					me.FlushFinalBlock();

					// return value
					s=Convert.ToBase64String(ms.ToArray());
				}
				finally
				{
					ms.Dispose();
				}
			}
			return s;
		}

		#endregion

		#region Decrypt().

		public static string Decrypt(string cryptedString, string initVector)
		{
			// streams will throw on null input, so bail here
			if (string.IsNullOrEmpty(cryptedString)) return(string.Empty);

			string s;
			byte[] iv = GetInitialVector(initVector);
			// Input that is not valid Base64 throws FormatException here, before any decryption
			// starts.
			byte[] d = Convert.FromBase64String(cryptedString);

			using (DESCryptoServiceProvider k = new DESCryptoServiceProvider())
			{
				k.Padding = PaddingMode.PKCS7;
				using (MemoryStream ms = new MemoryStream(d))
				{
					CryptoStream cs = new CryptoStream(ms, k.CreateDecryptor(EncryptionPassword, iv), CryptoStreamMode.Read);
					StreamReader sr = new StreamReader(cs);
					// StreamReader decodes as UTF-8 by default, matching Encrypt. A wrong key, IV
					// or corrupted data surfaces as a CryptographicException while reading.
					s = sr.ReadToEnd();
				}
			}
			return s;
		}

		#endregion

		#region GetInitialVector().

		/// <summary>Returns the initial vector.</summary>
		/// <param name="desiredVector">[in] The desired vector.</param>
		private static byte[] GetInitialVector(string desiredVector)
		{
			// need a non-null string
			if (!string.IsNullOrEmpty(desiredVector))
			{
				// return the last 8 chars of the desired vector, upper-cased
				if (desiredVector.Length>=8) return(Encoding.ASCII.GetBytes(desiredVector.ToUpperInvariant().Substring(desiredVector.Length-8, 8)));
			}

			// return default password
			return(EncryptionPassword);
		}

		#endregion
	}
}
