// Stand-in for SQL Server's EncryptByPassPhrase and DecryptByPassPhrase: AES-GCM keyed by the SHA-256
// of the passphrase, a random nonce a call; decrypting with another passphrase gives NULL.
using System;
using System.Security.Cryptography;
using System.Text;

namespace System.Data.SqlClient
{
	internal static class PassPhrase
	{
		public static byte[] Encrypt(string passphrase, string text)
		{
			if (text == null)
				return null;
			byte[] plain = Encoding.Unicode.GetBytes(text);
			byte[] data = new byte[28 + plain.Length];
			RandomNumberGenerator.Fill(data.AsSpan(0, 12));
			using (AesGcm aes = new AesGcm(Key(passphrase), 16))
				aes.Encrypt(data.AsSpan(0, 12), plain, data.AsSpan(28), data.AsSpan(12, 16));
			return data;
		}

		public static byte[] Decrypt(string passphrase, byte[] data)
		{
			if (data == null || data.Length < 28)
				return null;
			byte[] plain = new byte[data.Length - 28];
			try
			{
				using (AesGcm aes = new AesGcm(Key(passphrase), 16))
					aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
			}
			catch (CryptographicException)
			{
				return null;
			}
			return plain;
		}

		private static byte[] Key(string passphrase)
		{
			return SHA256.HashData(Encoding.Unicode.GetBytes(passphrase));
		}
	}
}
