/*
 * Reads a binary snippet sheet into compiler snippet objects and then merges wire nodes between
 * them. A sheet is a header chunk followed by SnippCount frames. Each frame names a snippet type
 * by Guid and gives the length of the payload after it. LoadFromData maps that Guid through a
 * registry, filled by the static constructor, to a class it creates and lets parse the payload.
 * SnippetFrame also serves the writer, which rewrites the frame at the start of a stream once the
 * payload is written.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SnippetEngine
{
	internal static class SnippSheetReader
	{
		/// <summary>
		/// diese Dictionary verbindet die Kennungen von Snippets mit
		/// jenen Klassen, die sich mit dem Compilieren beschäftigen.
		/// </summary>
		static Dictionary<Guid, Type> CompilerSnippetList;

		/// <summary>
		/// To read the Guid, an instance is created and the first accessor of its Kennung property
		/// is invoked, so the type needs a public parameterless constructor. A Guid registered
		/// again replaces the earlier type instead of throwing.
		/// </summary>
		public static void AddCompilerSnippetClass(Type t)
		{
			var con = t.GetConstructor(new Type[] { });
			var o = con.Invoke(new object[] { });
			var flag = t.GetProperty("Kennung");
			Guid s = (Guid)flag.GetAccessors()[0].Invoke(o, new object[] { });
			AddCompilerSnippetClass(s, t);
		}

		public static void AddCompilerSnippetClass(Guid g, Type t)
		{
			if (CompilerSnippetList.ContainsKey(g))
			{
				CompilerSnippetList[g] = t;
			}
			else
			{
				CompilerSnippetList.Add(g, t);
			}
		}

		/// <summary>
		/// Runs before the class is first used, so the nine types below are registered before any
		/// sheet is read.
		/// </summary>
		static SnippSheetReader()
		{
			CompilerSnippetList = new Dictionary<Guid, Type>();

			//Datentypen manuell hinzufügen
			AddCompilerSnippetClass(typeof(CExitSnippet));
			AddCompilerSnippetClass(typeof(CIfElseSnippet));
			AddCompilerSnippetClass(typeof(CIfSnippet));
			AddCompilerSnippetClass(typeof(CMessageSnippet));
			AddCompilerSnippetClass(typeof(CStartSnippet));
			AddCompilerSnippetClass(typeof(CWireNodeSnippet));
			AddCompilerSnippetClass(typeof(CCalcSnippet));
			AddCompilerSnippetClass(typeof(CJumpSnippet));
			AddCompilerSnippetClass(typeof(CFunctionCallSnippet));
		}

		/// <summary>
		/// Lädt von einem Binärstream die oberste Klasse.
		/// </summary>
		/// <param name="br"></param>
		/// <returns></returns>
		public static CompilerSnippetClass LoadFromData(BinaryReader br)
		{
			// The whole payload is taken by the frame's length, which leaves the reader at the
			// next frame. The snippet then parses only this array.
			SnippetFrame sf = new SnippetFrame(br);
			byte[] code = br.ReadBytes(sf.LoadCount);
			if (!CompilerSnippetList.ContainsKey(sf.SnippetType))
			{
				throw new Exception("Der Snippet-Typ mit der Kennung " + sf.SnippetType.ToString() + " ist nicht bekannt!");
			}

			ConstructorInfo ci = null;
			lock (CompilerSnippetList)
			{
				ci = CompilerSnippetList[sf.SnippetType].GetConstructor(new Type[] { });
			}
			// Null is returned only when the registered type has no public parameterless
			// constructor.
			if (ci != null)
			{
				CompilerSnippetClass obj = (ci.Invoke(new object[] { }) as CompilerSnippetClass);
				obj.ReadFromSnippet(code);
				return obj;
			}
			return null;
		}

		/// <summary>
		/// liest ein komplettes Snippsheet aus einer byte-Liste aus.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static CompilerSnippetClass[] ReadSnippSheet(byte[] data, out bool MainSheet, out string Title)
		{
			using (MemoryStream m = new MemoryStream(data))
			{
				m.Position = 0;
				return ReadSnippSheet(m, out MainSheet, out Title);
			}
		}

		/// <summary>
		/// liest ein komplettes Snippsheet aus einem Stream aus
		/// </summary>
		/// <param name="m"></param>
		/// <returns></returns>
		public static CompilerSnippetClass[] ReadSnippSheet(Stream m, out bool MainSheet, out string Title)
		{
			// Disposing the BinaryReader also closes the given stream, so a caller cannot keep
			// reading it after this returns.
			using (var br = new BinaryReader(m))
			{
				return ReadSnippSheet(br, out MainSheet, out Title);
			}
		}

		/// <summary>
		/// Header layout is signature, title, main-sheet flag, snippet count; Write and the reading
		/// constructor must keep this same order.
		/// </summary>
		private struct SnippSheetChunk
		{
			public const int sig = 555888991;
			public bool MainPage;
			public string Name;
			public int SnippCount;

			public void Write(BinaryWriter bw)
			{
				bw.Write(sig);
				bw.Write(Name);
				bw.Write(MainPage);
				bw.Write(SnippCount);
			}

			public SnippSheetChunk(BinaryReader br)
			{
				int s = br.ReadInt32();
				if (s != sig)
				{
					throw new Exception("Ungültigter Chunk!\nKann Sheet nicht einlesen!");
				}
				Name = br.ReadString();
				MainPage = br.ReadBoolean();
				SnippCount = br.ReadInt32();
			}
		}

		/// <summary>
		/// liest ein komplettes Snippsheet aus einem BinaryReader aus
		/// </summary>
		/// <param name="br"></param>
		/// <returns></returns>
		public static CompilerSnippetClass[] ReadSnippSheet(BinaryReader br, out bool MainSheet, out string Title)
		{
			List<CompilerSnippetClass> output = new List<CompilerSnippetClass>();

			SnippSheetChunk header = new SnippSheetChunk(br);
			MainSheet = header.MainPage;
			Title = header.Name;

			// Each snippet's Id is its zero-based position, so the third frame gets Id 2; snippets
			// report compile errors under this Id.
			for (int i = 0; i < header.SnippCount; i++)
			{
				var c = LoadFromData(br);
				c.Id = i;
				output.Add(c);
			}
			return output.ToArray();
		}

		/// <summary>
		/// Works in two passes over a copy of the input. First, each wire node gets NormalizeWire
		/// with a lookup that finds a wire node in the current list by OwnID, or null. A node for
		/// which it returns true is dropped. Second, every remaining snippet gets
		/// SimplifyConnection with the same lookup. A SnippetCompilationException in either pass
		/// goes to callback and processing moves on to the next snippet.
		/// </summary>
		public static CompilerSnippetClass[] NormalizeWires(CompilerSnippetClass[] snippets, CompilationLogEntry callback)
		{
			List<CompilerSnippetClass> data = new List<CompilerSnippetClass>(snippets);
			int i = 0;
			//Fasse hintereinanderstehende WireNodes zusammen
			while (i < data.Count)
			{
				var entry = data[i];

				if (entry is CWireNodeSnippet)
				{
					try
					{
						var b = (entry as CWireNodeSnippet).NormalizeWire((long l) =>
						{
							if (data.Any((CompilerSnippetClass cc) =>
							{
								return cc is CWireNodeSnippet &&
									(cc as CWireNodeSnippet).OwnID == l;
							}))
							{
								return data.First((CompilerSnippetClass cc) =>
								{
									return cc is CWireNodeSnippet &&
										(cc as CWireNodeSnippet).OwnID == l;
								}) as CWireNodeSnippet;
							}
							return null;
						});
						// After a removal i stays unchanged, because the next element has shifted
						// into index i; advancing would skip it.
						if (b)
						{
							data.Remove(entry);
						}
						else
						{
							i++;
						}
					}
					catch (SnippetCompilationException ex)
					{
						callback(ex.Message, ex.ErrorPosition);
						i++;
					}
				}
				else
				{
					i++;
				}
			}

			//Finde plugs, welche eine Verbindung über ein WireNode haben,
			//Worauf der Node entfernt werden kann.
			foreach (var cl in data)
			{
				try
				{
					cl.SimplifyConnection((long l) =>
					{
						if (data.Any((CompilerSnippetClass cc) =>
						{
							return cc is CWireNodeSnippet &&
								(cc as CWireNodeSnippet).OwnID == l;
						}))
						{
							return data.First((CompilerSnippetClass cc) =>
							{
								return cc is CWireNodeSnippet &&
									(cc as CWireNodeSnippet).OwnID == l;
							}) as CWireNodeSnippet;
						}
						return null;
					});
				}
				catch (SnippetCompilationException ex)
				{
					callback(ex.Message, ex.ErrorPosition);
				}
			}
			var o = data.ToArray();

			return o;
		}

		/// <summary>
		/// Ein StruktChunk, welcher einen einzelnen Codeausschnitt kennzeichent.
		/// Zeigt den Code die Art des enthaltenen Snippetýs und die
		/// Länge des Ausschnittes an.
		/// </summary>
		public struct SnippetFrame
		{
			/// <summary>
			/// Frame layout is this signature as an int, the 16 Guid bytes, then the payload
			/// length, which makes the 24 bytes that size reports.
			/// </summary>
			private const int Sig = 123123;
			/// <summary>
			/// Die Kennung des darauffolgenden Snippets.
			/// </summary>
			public Guid SnippetType;
			/// <summary>
			/// Die Länge des darauffolgenden Snippetausschnittes.
			/// </summary>
			public int LoadCount;

			/// <summary>
			/// Liefert die Länge eines Snippetframs
			/// </summary>
			public static int size
			{
				get
				{
					return 24; //da Guid im idealfall 16 byte ist
				}
			}

			public SnippetFrame(Guid snippetType, int loadCount)
			{
				SnippetType = snippetType;
				LoadCount = loadCount;
			}

			public SnippetFrame(BinaryReader br)
			{
				int s = br.ReadInt32();
				if (s != Sig)
				{
					throw new Exception("Signatur des Snippetframes ist ungültig!");
				}

				byte[] ke = br.ReadBytes(16);
				SnippetType = new Guid(ke);
				LoadCount = br.ReadInt32();
			}

			/// <summary>
			/// Schreibt den StructChunk an den Anfang des Streams.
			/// </summary>
			public void WriteSnippetFrame(Stream bw)
			{
				// Overwrites the first 24 bytes of the stream and restores the position
				// afterwards. The stream must already hold room for the frame at offset 0, and
				// LoadCount must match the payload written after it.
				long aktPos = bw.Position;
				bw.Position = 0;
				write_int(bw, Sig);
				var l = SnippetType.ToByteArray();
				bw.Write(l, 0, 16);
				write_int(bw, LoadCount);
				bw.Position = aktPos;
			}

			/// <summary>
			/// Writes the low byte first, as BinaryReader.ReadInt32 in the reading constructor
			/// expects; 123123 is 0x0001E0F3 and goes out as F3 E0 01 00.
			/// </summary>
			private static void write_int(Stream m, int i)
			{
				byte b0 = (byte)(i % 256);
				i /= 256;
				byte b1 = (byte)(i % 256);
				i /= 256;
				byte b2 = (byte)(i % 256);
				i /= 256;
				byte b3 = (byte)(i % 256);

				byte[] o = new byte[] { b0, b1, b2, b3 };
				m.Write(o, 0, 4);
			}

			private static int read_int(Stream m)
			{
				byte[] o = new byte[4];
				m.Read(o, 0, 4);
				return (o[0] << (8 * 3)) + (o[1] << (8 * 2)) + (o[2] << (8 * 1)) + (o[3]);
			}

			/// <summary>
			/// Writes a frame with length zero at the start of the stream. Without ResetPosition
			/// the stream stays at offset 24, where the payload can follow before WriteSnippetFrame
			/// rewrites these 24 bytes with the frame's type and length.
			/// </summary>
			public static void WriteEmptySnippetFrame(Stream bw, bool ResetPosition = false)
			{
				long aktPos = bw.Position;
				bw.Position = 0;
				write_int(bw, Sig);
				Guid g = Guid.Parse("{00000000-0000-0000-0000-000000000000}");
				var l = g.ToByteArray();
				bw.Write(l, 0, 16);
				write_int(bw, 0);

				if (ResetPosition)
					bw.Position = aktPos;
			}
		}
	}
}
