/*
 * A list of application instances with case-insensitive lookups by id and by name. FindByFolder
 * compares normalised full paths, ignoring case only where the directory separator is a backslash.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Alnotor.Infrastructure
{
	public class AppInstanceCollection : List<AppInstance>
	{
		public AppInstanceCollection()
		{
		}

		public AppInstanceCollection(IEnumerable<AppInstance> instances)
			: base(instances)
		{
		}

		public AppInstance FindById(string id)
		{
			return Find(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// The instance whose folder is the given one; with inside, also the instance whose folder
		/// holds the given one (the nearest such folder).
		/// </summary>
		public AppInstance FindByFolder(string folder, bool inside)
		{
			if (string.IsNullOrEmpty(folder))
				return null;
			string path = Normalize(folder);
			AppInstance best = null;
			string bestFolder = null;
			foreach (var instance in this)
			{
				if (string.IsNullOrEmpty(instance.Folder))
					continue;
				string own = Normalize(instance.Folder);
				// An exact folder match returns at once, even when inside is set.
				if (string.Equals(own, path, PathComparison))
					return instance;
				// The appended separator stops C:\Data from matching C:\Data2\x. The longest
				// owning folder wins, so with instances at C:\A and C:\A\B, the path C:\A\B\C
				// gives C:\A\B.
				if (inside && path.StartsWith(own + Path.DirectorySeparatorChar, PathComparison)
					&& (bestFolder == null || own.Length > bestFolder.Length))
				{
					best = instance;
					bestFolder = own;
				}
			}
			return best;
		}

		public AppInstanceCollection FindByName(string name)
		{
			return new AppInstanceCollection(FindAll(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase)));
		}

		static StringComparison PathComparison
		{
			get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
		}

		static string Normalize(string folder)
		{
			// Trailing separators are trimmed, so "C:\A\" and "C:\A" compare equal.
			return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
		}
	}
}
