using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace Alnotor
{
	/// <summary>
	/// Localised resources. The language file holds lines "source=translation"; a string with no
	/// translation is shown as written. Images are the ones built into this library
	/// (Alnotor.Core/Resources).
	/// </summary>
	public static class LR
	{
		static Dictionary<string, string> strings = new Dictionary<string, string>();

		public static void Initialize(string path)
		{
			strings = new Dictionary<string, string>();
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

		/// <summary>The built-in image of this name (e.g. "logotype.png"), or null when there is none.</summary>
		public static Image GetImage(string name)
		{
			using (var stream = typeof(LR).Assembly.GetManifestResourceStream("Alnotor.Resources." + name))
			{
				if (stream == null)
					return null;
				return new Bitmap(new MemoryStream(ReadAll(stream)));
			}
		}

		static byte[] ReadAll(Stream stream)
		{
			var memory = new MemoryStream();
			stream.CopyTo(memory);
			return memory.ToArray();
		}
	}
}
