/*
 * Builds MQTT connection credentials from a product key, device name and device secret. calculate
 * fills Username, Password and Clientid in one pass. Password is an HMAC-SHA256 hex digest, keyed
 * by the secret, of a text that includes the current Unix-millisecond timestamp. The setters are
 * private, so calculate is the only way to set these values. Until it succeeds, all three read as
 * null.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CommonHelper
{
	//
	// 摘要:
	//     MqttSign 类
	public class MqttSign
	{
		private string username;

		private string password;

		private string clientid;

		//
		// 摘要:
		//     Gets或sets the username.
		//
		// 值:
		//     The username.
		public string Username
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return username;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			private set
			{
				username = value;
			}
		}

		//
		// 摘要:
		//     Gets或sets the Password.
		//
		// 值:
		//     The Password.
		public string Password
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return password;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			private set
			{
				password = value;
			}
		}

		//
		// 摘要:
		//     Gets或sets the Clientid.
		//
		// 值:
		//     The Clientid.
		public string Clientid
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return clientid;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			private set
			{
				clientid = value;
			}
		}

		//
		// 摘要:
		//     计算sign
		//
		// 参数:
		//   productKey:
		//     The product key.
		//
		//   deviceName:
		//     Name of the device.
		//
		//   deviceSecret:
		//     The device secret.
		//
		// 返回结果:
		//     true if it succeeds, false if it fails.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool calculate(string productKey, string deviceName, string deviceSecret)
		{
			// A null argument returns false before anything is assigned, so values from an earlier
			// successful call stay in place.
			if (productKey == null || deviceName == null || deviceSecret == null)
			{
				return false;
			}
			Username = deviceName + GetString(524) + productKey;
			DateTime now = DateTime.UtcNow;
			// Counts elapsed time from 1970-01-01. Converting TotalMilliseconds gives, for
			// example, 1500 for 1.5 seconds after the epoch.
			TimeSpan timeSpan = now - new DateTime(1970, 1, 1);
			long timestamp = Convert.ToInt64(timeSpan.TotalMilliseconds);
			// The same timestamp text goes into both the signed text and Clientid, so the two
			// always match. Each call produces a new Password.
			string text = timestamp.ToString();
			string plainText = string.Concat(new string[]
			{
				GetString(530),
				productKey,
				GetString(550),
				deviceName,
				GetString(556),
				deviceName,
				GetString(580),
				productKey,
				GetString(604),
				text
			});
			// The device secret only keys the hash and is never stored on the instance.
			Password = hmacSha256(plainText, deviceSecret);
			Clientid = string.Concat(new string[]
			{
				productKey,
				GetString(550),
				deviceName,
				GetString(626),
				text,
				GetString(652)
			});
			return true;
		}

		//
		// 摘要:
		//     加密 HMAC SHA256
		//
		// 参数:
		//   plainText:
		//     文本.
		//
		//   key:
		//     密钥.
		//
		// 返回结果:
		//     加密后的文本.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string hmacSha256(string plainText, string key)
		{
			// UTF-8 encodes both the text and the key, so non-ASCII input changes the bytes that
			// are hashed.
			UTF8Encoding encoding = new UTF8Encoding();
			byte[] currentBuffer = encoding.GetBytes(plainText);
			using (HMACSHA256 hmac = new HMACSHA256(encoding.GetBytes(key)))
			{
				// BitConverter.ToString renders the 32-byte hash as uppercase hex pairs joined by
				// hyphens, 95 characters in all. Replace then removes every occurrence of the text
				// for id 762 from that result.
				return BitConverter.ToString(hmac.ComputeHash(currentBuffer)).Replace(GetString(762), string.Empty);
			}
		}

		//
		// 摘要:
		//     初始化一个 MqttSign 类.
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public MqttSign()
		{
		}

		/// <summary>
		/// Returns the result of the lookup for id, cast to string. Every label and separator used
		/// in this class comes from here.
		/// </summary>
		private static string GetString(int id)
		{
			return (string)aopWpo5KIUQYalLD2q.qVU62Kgh82qnvQdg0g.kjytHdusCS(id);
		}
	}
}
