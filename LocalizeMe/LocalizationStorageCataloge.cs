/*
 * Collects the chapter storages of one language and saves or loads them as tabbed text. A storage
 * is found again by its chapter name, which for windows and types is their class name. Writing
 * emits a culture header and then, for each chapter, its strings, a "!!msg" marker and its
 * messages. Reading walks the lines with a small state machine that builds one storage per chapter
 * marker and hands each to AddCataloge once the next chapter starts or the file ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using LocalizeMe;

namespace LocalizeMe
{
	public class LocalizationStorageCataloge
	{
		public enum LocalizationStorageCatalogeFormat
		{
			lsf_TabbedText,
			lsf_CSVText,
			lsf_Binary
		}

		List<LocalizationStorage> _storages;

		CultureInfo _language;

		public string LanguageName
		{
			get
			{
				if (_language != null) return _language.NativeName;
				return "unkown";
			}
		}

		public LocalizationStorageCataloge()
		{
			canInclude = true;
			_storages = new List<LocalizationStorage>();
		}

		public static LocalizationStorageCataloge LoadFromFile(string fileName, LocalizationStorageCatalogeFormat format)
		{
			var a = new LocalizationStorageCataloge();
			a.ReadFromFile(fileName, format);
			return a;
		}

		bool canInclude;

		public bool CanInclude
		{
			get { return canInclude; }
		}

		/// <summary>
		/// Schreibt ein Storage an den Cataloge
		/// </summary>
		public void AddCataloge(LocalizationStorage storage)
		{
			if (canInclude)
			{
				// The first storage added fixes the catalogue language, unless a file header has
				// already set it.
				if (_language == null) _language = storage.getLanguage();
				_storages.Add(storage);
			}
			else throw new InvalidOperationException("Storage wurde nicht zum Schreiben erstellt!");
		}

		public LocalizationStorage getCataloge(string Name)
		{
			// Chapter names are compared exactly. With duplicates the storage added first is
			// returned, and null when none matches.
			if (_storages.Any(x => x.Chapter == Name))
				return (from x in _storages where x.Chapter == Name select x).First();
			return null;
		}

		public LocalizationStorage getCatalogeEx(Window window)
		{
			// Uses the runtime class name, so a derived window looks up its own chapter, not the
			// chapter of its base class.
			return getCataloge(window.GetType().Name);
		}

		public LocalizationStorage getCataloge(Type type)
		{
			return getCataloge(type.Name);
		}

		public void WriteToFile(string FileName, LocalizationStorageCatalogeFormat format)
		{
			using (var s = new FileStream(FileName, FileMode.Create, System.IO.FileAccess.Write))
			{
				WriteToStream(s, format);
			}
		}

		/// <summary>
		/// Disposing the writer also closes the given stream, so the caller cannot keep using it
		/// afterwards.
		/// </summary>
		public void WriteToStream(Stream m, LocalizationStorageCatalogeFormat format)
		{
			if (format == LocalizationStorageCatalogeFormat.lsf_Binary)
			{
				using (var bw = new BinaryWriter(m))
				{
					WriteToStream(bw, format);
				}
			}
			else using (var sw = new StreamWriter(m))
				{
					WriteToStream(sw, format);
				}
		}

		public void WriteToStream(BinaryWriter bw, LocalizationStorageCatalogeFormat format)
		{
			if (format != LocalizationStorageCatalogeFormat.lsf_Binary)
				throw new InvalidOperationException("Der Aufruf dieser Variante von WriteToStream ist nur mit format lsf_binary zulässig.");
		}

		public void WriteToStream(StreamWriter sw, LocalizationStorageCatalogeFormat format)
		{
			if (format == LocalizationStorageCatalogeFormat.lsf_Binary)
				throw new InvalidOperationException("Der Aufruf dieser Variante von WriteToStream ist nur mit einem textbasierten Format zulässig.");
			if (format == LocalizationStorageCatalogeFormat.lsf_TabbedText)
			{
				WriteTabbed(sw);
			}
		}

		void ReadFromFile(string filename, LocalizationStorageCatalogeFormat format)
		{
			using (var s = new FileStream(filename, FileMode.Open, FileAccess.Read))
			{
				ReadFromStream(s, format);
			}
		}

		void ReadFromStream(Stream m, LocalizationStorageCatalogeFormat format)
		{
			if (format == LocalizationStorageCatalogeFormat.lsf_Binary)
			{
				using (var br = new BinaryReader(m))
				{
					ReadFromStream(br, format);
				}
			}
			else using (var sr = new StreamReader(m))
				{
					ReadFromStream(sr, format);
				}
		}

		void ReadFromStream(BinaryReader br, LocalizationStorageCatalogeFormat format)
		{
			if (format != LocalizationStorageCatalogeFormat.lsf_Binary)
				throw new InvalidOperationException("Der Aufruf dieser Variante von ReadFromStream ist nur mit format lsf_binary zulässig.");
		}

		void ReadFromStream(StreamReader sr, LocalizationStorageCatalogeFormat format)
		{
			if (format == LocalizationStorageCatalogeFormat.lsf_Binary)
				throw new InvalidOperationException("Der Aufruf dieser Variante von ReadFromStream ist nur mit einem textbasierten Format zulässig.");
			if (format == LocalizationStorageCatalogeFormat.lsf_TabbedText)
			{
				ReadTabbed(sr);
			}
		}

		void WriteTabbed(StreamWriter sw)
		{
			sw.WriteLine("LocalizeMe!Version 0.1");
			// The language is dereferenced here, so it must have been set by a loaded header or by
			// the first added storage. Each entry line below is a key, a tab and a value whose
			// line breaks the storage has already escaped.
			sw.WriteLine("lang-ISO: "+_language.Name);
			sw.WriteLine(";" + _language.EnglishName + "  " + _language.NativeName);
			foreach (var l in _storages)
			{
				sw.WriteLine("!!chapter!" + l.Chapter);
				sw.WriteLine(";Content of chapter: "+l.Chapter);
				var x = l.PushStorageData();
				foreach (var y in x)
				{
					// Keys must not contain a tab, since ReadTabbed splits each line at its first
					// tab; values may contain tabs.
					sw.WriteLine(y.Key+"\t"+y.Value);
				}
				sw.WriteLine("!!msg");
				var x1 = l.PushMessageStorageData();
				foreach (var y in x1)
				{
					sw.WriteLine(y.Key + "\t" + y.Value);
				}
			}
		}

		void ReadTabbed(StreamReader sr)
		{
			LocalizationStorage current = null;
			bool messageMode = false;
			while (!sr.EndOfStream)
			{
				var l = sr.ReadLine();
				// Comment lines, lines shorter than two characters and the version header are
				// skipped.
				if (!(l.StartsWith(";") || (l.Length < 2) || l.StartsWith("LocalizeMe!")))
				{
					if (l.StartsWith("lang-ISO:"))
					{
						// For "lang-ISO: de-DE" the text after the first colon is trimmed to
						// "de-DE". This line must precede the chapters, because each storage takes
						// the language in force when its chapter marker is read.
						var sg = l.Substring(l.IndexOf(":") + 1);
						sg = sg.Trim();
						_language = new CultureInfo(sg);
					}
					else if(l.StartsWith("!!chapter!"))
					{
						var chapter = l.Substring("!!chapter!".Length);
						// The chapter being filled is complete once the next marker appears, so it
						// is added now, and the new storage starts in string mode.
						if (current != null) AddCataloge(current);
						current = new LocalizationStorage(chapter, _language);
						current.setLanguage(_language);
						messageMode = false;
					}
					else if (l.StartsWith("!!msg"))
					{
						messageMode = true;
					}
					else if (l.Contains("\t"))
					{
						// The path ends at the first tab and the value is the rest. An entry line
						// before any chapter marker finds current null and throws.
						var path = l.Substring(0, l.IndexOf("\t"));
						System.Diagnostics.Debugger.Log(0,"loc",path);
						var value = l.Substring(l.IndexOf("\t") + 1);
						System.Diagnostics.Debugger.Log(0, "loc", value + "\n");
						if (!messageMode)
						{
							current.AddLocalString(path, value);
						}
						else
						{
							current.AddLocalMessage(path, value);
						}
					}
				}
			}
			// The last chapter has no following marker, so it is added here.
			if (current!=null) AddCataloge(current);
		}
	}
}
