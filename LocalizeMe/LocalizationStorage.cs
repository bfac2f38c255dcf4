/*
 * Holds the localized texts of one chapter in two path-keyed dictionaries, one for plain strings
 * and one for messages, along with the culture they belong to. Paths drop a single trailing dot,
 * so "a.b." and "a.b" address the same entry. Line breaks are escaped on the way in and restored
 * on the way out, which keeps each entry on one line of the tab-separated catalogue file that
 * reads and refills these dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LocalizeMe;
using System.Windows;

namespace LocalizeMe
{
	public class LocalizationStorage
	{

		Dictionary<string, string> Storage;
		Dictionary<string, string> MessageStorage;

		internal bool LocalizationProcess { get; set; }

		System.Globalization.CultureInfo Language;

		public System.Globalization.CultureInfo getLanguage()
		{
			return Language;
		}

		/// <summary>
		/// Assigns and returns true only while no culture is set; once one is set it stays, and
		/// false is returned.
		/// </summary>
		public bool setLanguage(System.Globalization.CultureInfo language)
		{
			if (Language == null)
			{
				Language = language;
				return true;
			}
			else return false;
		}

		string _chapter;

		public string Chapter
		{
			get { return _chapter; }
		}

		public LocalizationStorage(System.Globalization.CultureInfo language)
		{
			Storage = new Dictionary<string, string>();
			MessageStorage = new Dictionary<string, string>();
			Language = language;
		}

		public LocalizationStorage(string chapter)
		{
			Storage = new Dictionary<string, string>();
			MessageStorage = new Dictionary<string, string>();
			Language = System.Globalization.CultureInfo.CurrentCulture;
			_chapter = chapter;
		}

		public LocalizationStorage(string chapter, System.Globalization.CultureInfo language) : this(chapter)
		{

			Language = language;
		}

		/// <summary>
		/// Sucht die höchste Nummer eines Pfades (nur lokale Einträge)
		/// </summary>
		internal int HighestNumber(string path)
		{
			// Returns -1 when no key starts with path, otherwise the largest integer suffix after
			// path, at least 0. For example, path "menu.item" with keys "menu.item3" and
			// "menu.item7" gives 7, and a suffix that does not parse counts as 0.
			var a = (from x in Storage.Keys where x.StartsWith(path) select x).ToArray();
			int h = -1;
			if (a.Count() > 0) h = 0;
			foreach (var x in a)
			{
				var y = x.Substring(path.Length);
				if (y.EndsWith(".")) y = y.Substring(0, y.IndexOf(".") - 1);
				int v = 0;
				if (int.TryParse(y, out v)) h = Math.Max(h, v);
			}
			return h;
		}

		internal KeyValuePair<string,string>[] PushStorageData()
		{
			return (from x in Storage select x).ToArray();
		}

		internal KeyValuePair<string,string>[] PushMessageStorageData()
		{
			return (from x in MessageStorage select x).ToArray();
		}

		/// <summary>
		/// Replaces each line feed with a backslash followed by n, so the three characters a, line
		/// feed, b are stored as four. Carriage returns are left as they are.
		/// </summary>
		string RemoveCFLF(string t)
		{
			while (t.Contains('\n')) t = t.Substring(0, t.IndexOf('\n')) + "\\n" + t.Substring(t.IndexOf('\n') + 1);
			return t;
		}

		/// <summary>
		/// Any backslash-n pair in the stored text comes back as a line break, including one the
		/// caller wrote literally.
		/// </summary>
		string InsertCFLF(string t)
		{
			while (t.Contains("\\n")) t = t.Substring(0, t.IndexOf("\\n")) + '\n' + t.Substring(t.IndexOf("\\n") + 2);
			return t;
		}

		/// <summary>
		/// Returns true when the path was new and false when an existing entry was overwritten.
		/// </summary>
		internal bool AddLocalString(string Path, string Text)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			if (Storage.ContainsKey(Path))
			{
				Storage[Path] = RemoveCFLF(Text);
				return false;
			}
			else
			{
				Storage.Add(Path, RemoveCFLF(Text));
				return true;
			}
		}

		internal bool HasLocalString(string Path)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			return Storage.ContainsKey(Path);
		}

		/// <summary>
		/// Returns null for an unknown path, unlike GetLocalMessage, which returns an empty string.
		/// </summary>
		internal string GetLocalString(string Path)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			if (Storage.ContainsKey(Path)) return InsertCFLF(Storage[Path]);
			return null;
		}

		/// <summary>
		/// Legt einen Pfad so ab, dass er nicht lokalisiert wird (global).
		/// </summary>
		public bool DoNotLocalize(string Path)
		{
			// A path ending in ".*" removes every string whose key starts with the path minus the
			// asterisk, then returns false. Any other path removes only that exact key, without
			// trimming a trailing dot, and returns true if it existed. Messages are never touched.
			if (Path.EndsWith(".*"))
			{
				var t = Path.Substring(0, Path.Length - 1);
				var l = from x in Storage.Keys where x.StartsWith(t) select x;
				foreach (var k in l.ToArray())
				{
					Storage.Remove(k);
				}
			}
			else
			{
				if (Storage.ContainsKey(Path))
				{
					Storage.Remove(Path);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Fügt eine lokalisierte Message zum Pfad hinzu.
		/// </summary>
		public bool AddLocalMessage(string Path, string Message)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			if (MessageStorage.ContainsKey(Path))
			{
				// While a localization process runs, the first stored message wins and later ones
				// are ignored.
				if (LocalizationProcess) return false;
				MessageStorage[Path] = RemoveCFLF(Message);
				return false;
			}
			else
			{
				MessageStorage.Add(Path, RemoveCFLF(Message));
				return true;
			}
		}

		public bool hasLocalMessage(string Path)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			return MessageStorage.ContainsKey(Path);
		}

		public string GetLocalMessage(string Path)
		{
			if (Path.EndsWith(".")) Path = Path.Substring(0, Path.Length - 1);
			if (MessageStorage.ContainsKey(Path))
				return InsertCFLF(MessageStorage[Path]);
			return "";
		}

		/// <summary>
		/// Gets a Message with default Answer in case of empty or not found.
		/// </summary>
		public string GetLocalMessage(string Path, string Default)
		{
			var x = GetLocalMessage(Path);
			// A message stored as an empty string cannot be told apart from a missing one, so both
			// yield Default.
			if (x != "") return x;
			return Default;

		}
	}
}
