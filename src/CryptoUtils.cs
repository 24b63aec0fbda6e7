using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace CryptoUtils {
	/// <summary>
	/// Checks compact JWS tokens (header.payload.signature, each base64url) signed with RS256 by
	/// the service, against one RSA public key given as the Base64 of its DER SubjectPublicKeyInfo.
	/// </summary>
	public class JWS {
		private RSAParameters key;

		// The payload's fields after the last successful DecodeAndVerify; empty otherwise.
		public Hashtable payload { get; private set; }

		// Dates stay the strings the service wrote; callers parse them.
		private static JsonSerializerSettings jsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

		public JWS(string publicKey) {
			key = ReadSubjectPublicKeyInfo(Convert.FromBase64String(publicKey));
			payload = new Hashtable();
		}

		/// <summary>
		/// True when the token is well formed, its header names RS256 and its signature verifies
		/// with the key; payload then holds its fields. False otherwise, with payload empty.
		/// </summary>
		public virtual bool DecodeAndVerify(string token) {
			payload = new Hashtable();
			try {
				string[] parts = token.Split('.');
				if (parts.Length != 3) {
					return false;
				}
				var header = JsonConvert.DeserializeObject<Dictionary<string, object>>(Utils.Base64ToString(parts[0], true), jsonSettings);
				object alg;
				if (header == null || !header.TryGetValue("alg", out alg) || (alg as string) != "RS256") {
					return false;
				}

				byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
				byte[] signature = Utils.FromBase64(parts[2], true);
				bool verified;
				using (RSA rsa = new RSACryptoServiceProvider()) {
					rsa.ImportParameters(key);
					verified = rsa.VerifyData(signed, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				}
				if (!verified) {
					return false;
				}

				var fields = JsonConvert.DeserializeObject<Dictionary<string, object>>(Utils.Base64ToString(parts[1], true), jsonSettings);
				if (fields == null) {
					return false;
				}
				Hashtable result = new Hashtable();
				foreach (KeyValuePair<string, object> field in fields) {
					result[field.Key] = field.Value;
				}
				payload = result;
				return true;
			} catch (Exception) {
				// bad Base64, bad JSON, a null token or a key the provider refuses
				return false;
			}
		}

		// SubjectPublicKeyInfo ::= SEQUENCE { AlgorithmIdentifier, BIT STRING { RSAPublicKey } }
		// RSAPublicKey ::= SEQUENCE { INTEGER modulus, INTEGER publicExponent }
		private static RSAParameters ReadSubjectPublicKeyInfo(byte[] der) {
			int pos = 0;
			ReadHeader(der, ref pos, 0x30);
			int algorithmLength = ReadHeader(der, ref pos, 0x30);
			pos += algorithmLength;
			ReadHeader(der, ref pos, 0x03);
			pos++; // count of unused bits, 0
			ReadHeader(der, ref pos, 0x30);
			RSAParameters p = new RSAParameters();
			p.Modulus = ReadInteger(der, ref pos);
			p.Exponent = ReadInteger(der, ref pos);
			return p;
		}

		// Reads a tag and its length (short or long form) and returns the length.
		private static int ReadHeader(byte[] der, ref int pos, byte tag) {
			if (der[pos++] != tag) {
				throw new CryptographicException("Unexpected DER tag in public key");
			}
			int length = der[pos++];
			if (length > 0x80) {
				int count = length & 0x7f;
				length = 0;
				for (int i = 0; i < count; i++) {
					length = (length << 8) | der[pos++];
				}
			}
			return length;
		}

		// The unsigned big-endian value, without the leading zero that keeps it positive in DER.
		private static byte[] ReadInteger(byte[] der, ref int pos) {
			int length = ReadHeader(der, ref pos, 0x02);
			int start = pos;
			pos += length;
			while (length > 1 && der[start] == 0) {
				start++;
				length--;
			}
			byte[] value = new byte[length];
			Array.Copy(der, start, value, 0, length);
			return value;
		}
	}

	/// <summary>
	/// Base64 of UTF-8 text. The url-safe form uses '-' and '_' and no '=' padding, so it can be a
	/// segment of a URL path.
	/// </summary>
	public static class Utils {
		public static string StringToBase64(string s, bool urlSafe) {
			string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
			if (urlSafe) {
				b64 = b64.TrimEnd('=').Replace('+', '-').Replace('/', '_');
			}
			return b64;
		}

		public static string Base64ToString(string s, bool urlSafe) {
			return Encoding.UTF8.GetString(FromBase64(s, urlSafe));
		}

		internal static byte[] FromBase64(string s, bool urlSafe) {
			if (urlSafe) {
				s = s.Replace('-', '+').Replace('_', '/');
				s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
			}
			return Convert.FromBase64String(s);
		}
	}
}
