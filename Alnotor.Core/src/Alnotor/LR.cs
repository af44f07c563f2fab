using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace Alnotor
{
	/// <summary>
	/// Localised resources. The language file holds lines "source=translation"; a string with no
	/// translation is shown as written. Images are read from the folder of the language file.
	/// </summary>
	public static class LR
	{
		static Dictionary<string, string> strings = new Dictionary<string, string>();
		static string folder;

		public static void Initialize(string path)
		{
			strings = new Dictionary<string, string>();
			folder = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!File.Exists(path))
				return;
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				int i = line.IndexOf('=');
				if (i <= 0)
					continue;
				strings[line.Substring(0, i).Replace("\\n", "\n")] = line.Substring(i + 1).Replace("\\n", "\n");
			}
		}

		public static string Get(string text)
		{
			string result;
			if (text != null && strings.TryGetValue(text, out result))
				return result;
			return text;
		}

		/// <summary>The image file of this name beside the language file, or null when there is none.</summary>
		public static Image GetImage(string name)
		{
			string dir = folder ?? AppDomain.CurrentDomain.BaseDirectory;
			string path = Path.Combine(dir, name);
			if (!File.Exists(path))
				return null;
			using (var stream = new MemoryStream(File.ReadAllBytes(path)))
				return new Bitmap(stream);
		}
	}
}
