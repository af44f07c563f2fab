using System.Text;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// MD5 hash of a text (UTF-8); ToString gives it as lowercase hex, the form in which user
	/// passwords are stored.
	/// </summary>
	public class MD5
	{
		private readonly byte[] hash;

		private MD5(byte[] hash)
		{
			this.hash = hash;
		}

		public static MD5 Digest(string text)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
			{
				return new MD5(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
			}
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
				sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}
}
