/*
 * Computes MD5 digests and renders them as lowercase hexadecimal, two characters per byte, so any
 * input gives 32 characters. String input is first narrowed to one byte per character.
 */
using System.Security.Cryptography;
using System.Text;

namespace Shared
{

	/// <summary>
	/// Not obfuscated version of MD5 hash generation.
	/// </summary>
	
	public static class MD5Helper
	{
		
		
		public static string msdnGetMd5Hash(string input)
		{
			return msdnGetMd5Hash(_stringToAscii(input));
		}
		
		public static string msdnGetMd5Hash(byte[] data)
		{
			MD5 md5Hash = MD5.Create();
			data = md5Hash.ComputeHash(data);
			
			StringBuilder sBuilder = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				sBuilder.Append(data[i].ToString("x2"));
			}
			
			return sBuilder.ToString();
		}
		
		private static byte[] _stringToAscii(string s)
		{
			var retval = new byte[s.Length];
			for (int ix = 0; ix < s.Length; ix++)
			{
				var ch = s[ix];
				// Characters above 0x7F become '?' (63), so strings that differ only in non-ASCII
				// characters produce the same hash.
				if (ch <= 0x7f) retval[ix] = (byte)ch;
				else retval[ix] = 63;
			}

			return retval;
		}
	}
}
