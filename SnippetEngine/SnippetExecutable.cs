/*
 * Loads a linked snippet executable from a file or stream and runs it. Each constructor performs
 * three steps in a fixed order. LoadExecutableData parses the header and the .Res, .Alloc and
 * .Code sections. ReAllocRessources then uses the allocation records to rebuild each code
 * segment's own resource list from the shared global resources, and BindExecutable wraps every
 * segment and its resources in an ExecutableByteCode. Execute runs the segment chosen as main page
 * and passes RequireData so running code can look up other segments by title. Malformed input is
 * reported by throwing SnippetExecutableException.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static SnippetEngine.ExecutableByteCode;

namespace SnippetEngine
{
    /// <summary>
    /// Raised for structural problems found while loading the file or rebuilding resource lists.
    /// </summary>
    [Serializable]
    public class SnippetExecutableException : Exception
    {
        public SnippetExecutableException() { }
        public SnippetExecutableException(string message) : base(message) { }
        public SnippetExecutableException(string message, Exception inner) : base(message, inner) { }
        protected SnippetExecutableException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    public class SnippetExecutable
    {
        //used for reading the header
        internal const string SnipExecSig = "secp/pe/01";
        /// <summary>
        /// Highest format revision the loader accepts; the linker writes this same value as the
        /// revision.
        /// </summary>
        internal const short SnipExecMinVersion = 1;

        //comp info
        public DateTime CompilationDate { get; private set; }

        //main code section
        internal class ResAllocInfo
        {
            /// <summary>
            /// One record maps resource number PrivId of code segment SnipId to entry globalId of
            /// the global resource list.
            /// </summary>
            public ushort SnipId;
            public ushort PrivId;
            public uint globalId;
        }
        /// <summary>
        /// Both arrays are used only by ReAllocRessources to build the per-segment resource lists
        /// during construction.
        /// </summary>
        private ResAllocInfo[] _allocs;
        private object[] _globalRessources;

        //Main page stores the code, that should execute on start.
        //Everything else is stood BEHIND the main page / code section
        private int MainPage;

        /// <summary>
        /// One code segment. It holds the instructions and title from the file, the resource list
        /// filled by ReAllocRessources and the ExecutableByteCode built from both.
        /// </summary>
        private class BindPackage
        {
            public SnippetExecutionInstruction[] Code;
            public List<object> ressources = new List<object>();
            public ExecutableByteCode Exe;
            public string Title;
        }
        private BindPackage[] Bindings;

        /// <summary>
        /// Loads binary data from stream
        /// </summary>
        /// <param name="br"></param>
        /// <returns></returns>
        private bool LoadExecutableData(BinaryReader br)
        {
            //1. Check signature
            char[] fn = br.ReadChars(SnipExecSig.Length - 2);
            // The signature prefix must match exactly, so any other file start fails here before
            // anything else is read.
            if (new string(fn) != SnipExecSig.Substring(0, SnipExecSig.Length - 2))
            {
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\nKeine gültige Datei-Signatur einer SnippetExecutable. Signatur: " + new string(fn));
            }

            //2. format version
            fn = br.ReadChars(2);
            if (new string(fn) != "01")
            {
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\n Ungültige Formatversion.");
            }

            //3. format revision
            short revision = br.ReadInt16();
            // Only revisions up to SnipExecMinVersion are accepted. With the constant at 1, a file
            // with revision 2 is rejected, while 0 or 1 pass.
            if (revision > SnipExecMinVersion)
            {
                throw new SnippetExecutableException("Fehler beim Laden der Datei!\n Ungültige Formatrevision. " + revision + ">" + SnipExecMinVersion);
            }

            //4. comp date
            long ticks = br.ReadInt64();
            // Stored as raw ticks, so the resulting DateTime has unspecified kind.
            CompilationDate = new DateTime(ticks);

            //5. is mainpage
            bool isMainPage = br.ReadBoolean();

            //6. Position of Mainpage in code section
            MainPage = br.ReadInt32();

            //Data containers used while reading
            List<object> RessourceList = new List<object>();

            //7. Read Resource section
            fn = br.ReadChars(".Res".Length);
            // Each section starts with a fixed marker that is checked before its count; a wrong
            // marker means the stream is out of step with the layout.
            if (new string(fn) != ".Res")
            {
                throw new SnippetExecutableException("Ressourcenblock konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            }
            int ressCount = br.ReadInt32();
            for (int i = 0; i < ressCount; i++)
            {
                object cur = ReadRessource(br);
                RessourceList.Add(cur);
            }

            //fetch reallocation infos
            List<ResAllocInfo> AllocInfos = new List<ResAllocInfo>();
            fn = br.ReadChars(".Alloc".Length);
            if (new string(fn) != ".Alloc")
            {
                throw new SnippetExecutableException("(Re-)Allocationblock konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            }
            ressCount = br.ReadInt32();
            for (int i = 0; i < ressCount; i++)
            {
                ResAllocInfo rai = new ResAllocInfo();
                // On disk the field order is SnipId, globalId, PrivId, which differs from the
                // declaration order and must match what the linker writes.
                rai.SnipId = br.ReadUInt16();
                rai.globalId = br.ReadUInt32();
                rai.PrivId = br.ReadUInt16();

                AllocInfos.Add(rai);
            }

            //read code segment
            fn = br.ReadChars(".Code".Length);
            if (new string(fn) != ".Code")
            {
                throw new SnippetExecutableException("Codesegment konnte nicht in der Datei gefunden werden. Die Datei scheint beschädigt zu sein.");
            }

            int codeCount = br.ReadInt32();
            // A negative count is rejected. A count of zero passes here but then fails the main
            // page check below, because no index is valid.
            if (codeCount < 0)
            {
                throw new SnippetExecutableException("Ungültige Anzahl an Codesegmenten. Die Datei scheint beschädigt zu sein.");
            }
            List<BindPackage> BindingList = new List<BindPackage>();
            for (int i = 0; i < codeCount; i++)
            {
                BindPackage bp = new BindPackage();
                // Each segment is its length-prefixed title followed by its instructions. Its
                // position in this list becomes the SnipId that the allocation records refer to.
                string Title = br.ReadString();
                SnippetExecutionInstruction[] SegmentData = LoadCodeSegment(br);

                bp.Code = SegmentData;
                bp.Title = Title;
                BindingList.Add(bp);
            }
            Bindings = BindingList.ToArray();

            // The main page index is checked only once all segments are known; with 3 segments
            // only 0 to 2 are accepted.
            if (MainPage < 0 || MainPage >= Bindings.Length)
            {
                throw new SnippetExecutableException("Ungültige Position der Hauptseite. Die Datei scheint beschädigt zu sein.");
            }

            _allocs = AllocInfos.ToArray();
            _globalRessources = RessourceList.ToArray();

            return true;
        }

        /// <summary>
        /// Loads data from a stream
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private bool LoadExecutableData(Stream s)
        {
            // Disposing the reader also closes the passed stream, so the caller's stream cannot be
            // used after loading.
            using(BinaryReader br = new BinaryReader(s))
            {
                return LoadExecutableData(br);
            }
        }

        /// <summary>
        /// Loads data from a file
        /// </summary>
        /// <param name="Filename"></param>
        /// <returns></returns>
        private bool LoadExecutableData(string Filename)
        {
            using (FileStream fs = new FileStream(Filename, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    return LoadExecutableData(br);
                }
            }
        }

        private bool LoadExecutableData(FileInfo file)
        {
            using (FileStream fs = file.OpenRead())
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    return LoadExecutableData(br);
                }
            }
        }

        private bool ReAllocRessources()
        {
            for (int i = 0;i < Bindings.Count(); i++)
            {
                //find all (re)alloc results...
                List<ResLink> reallocs = new List<ResLink>();
                // Records for segment i are collected and sorted by private id so they can be
                // appended in resource order.
                reallocs.AddRange(_allocs.Where(a=>a.SnipId==i).Select(a=>new ResLink(a.globalId,a.PrivId)));
                reallocs.Sort((a, b) => a.privId - b.privId); //Sort by private id

                for(int j = 0; j < reallocs.Count; j++)
                {
                    // Private ids must run 0, 1, 2 and so on with no gaps or repeats. Ids 0 and 2
                    // fail at position 1, and so do two records with id 0.
                    if(reallocs[j].privId!=j)
                    {
                        throw new SnippetExecutableException("Ungültige Realloc-Informationen!");
                    }

                    // The global id must point inside the loaded resource list.
                    if (reallocs[j].globalId >= (uint)_globalRessources.Length)
                    {
                        throw new SnippetExecutableException("Ungültige Realloc-Informationen!");
                    }

                    //now take the global ressource...
                    object toCopy = _globalRessources[reallocs[j].globalId];
                    // The object at that global index is appended at position j, so index j in
                    // this segment's list matches private id j.
                    Bindings[i].ressources.Add(toCopy);
                }
            }

            return true;
        }
        private struct ResLink
        {
            public uint globalId;
            public ushort privId;
            public ResLink(uint _globalId, ushort _privId)
            {
                globalId = _globalId;
                privId = _privId;
            }
        }

        private bool BindExecutable()
        {
            // Segments are bound in parallel, and each iteration writes only to its own package.
            // This runs after ReAllocRessources, so the resource lists are already complete.
            Parallel.ForEach(Bindings, a =>
            {
                a.Exe = new ExecutableByteCode(a.Code, a.ressources.ToArray());
                a.Exe.Title = a.Title;
            });

            return true;
        }

        /// <summary>
        /// Reads a snippet executable form file.
        /// </summary>
        /// <param name="file">Filename</param>
        public SnippetExecutable(string file)
        {
            //Lese Binärdaten aus dem SnipExec-File
            LoadExecutableData(file);

            //Verteile Ressourcen
            ReAllocRessources();

            // BindExecutable needs the lists that ReAllocRessources just filled. The boolean
            // results are not checked, because the load and realloc steps report failures by
            // throwing.
            BindExecutable();
        }

        /// <summary>
        /// Reads a snippet executable form stream.
        /// </summary>
        /// <param name="s">Stream</param>
        public SnippetExecutable(Stream s)
        {
            //Lese Binärdaten aus dem SnipExec-File
            LoadExecutableData(s);

            //Verteile Ressourcen
            ReAllocRessources();

            BindExecutable();
        }

        public SnippetExecutable(FileInfo file)
        {
            //Lese Binärdaten aus dem SnipExec-File
            LoadExecutableData(file);

            //Verteile Ressourcen
            ReAllocRessources();

            BindExecutable();
        }


        /// <summary>
        /// Resolves names of the form sh:Title to the bound byte code of the first segment with
        /// that title, e.g. sh:Intro finds the segment titled Intro. Any other name or an unknown
        /// title yields null.
        /// </summary>
        public object RequireData(string name)
        {
            //Search byte code given by name

            if(name.StartsWith("sh:"))
            {
                string _name = name.Substring(3);
                if (Bindings.Any(a => a.Exe.Title == _name))
                {
                    return Bindings.First(a => a.Exe.Title == _name).Exe;
                }
            }
            return null;
        }

        public void Execute(OutputDelegate output)
        {
            // Only the main page is started directly; RequireData is passed along so other
            // segments can be reached by name.
            Bindings[MainPage].Exe.Execute(output,RequireData);
        }
    }
}
