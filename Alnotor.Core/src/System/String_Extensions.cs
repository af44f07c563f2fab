using System.IO;
using System.Text;

namespace System
{
	public static class String_Extensions
	{
		/// <summary>The string with every character a file name cannot hold replaced by '_'.</summary>
		public static string CleanForFileName(this string value)
		{
			if (value == null)
				return null;
			var invalid = Path.GetInvalidFileNameChars();
			var sb = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (Array.IndexOf(invalid, c) >= 0 || c == '\\' || c == '/' || c == ':' || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
					sb.Append('_');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
