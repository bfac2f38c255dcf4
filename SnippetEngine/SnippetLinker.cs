/*
 * Collects compiled ExecutableByteCode sheets and writes them as one executable in the layout
 * SnippetExecutable reads back. Sheets are added with BindExecutableByteCode, at most one of them
 * as the main sheet. BindRessourceBlock then closes the linker and merges every sheet's resources
 * into one global list, where equal objects share a slot. It also records where each sheet-local
 * resource went. LinkProject runs that merge if it has not happened yet, then writes the header
 * followed by the .Res, .Alloc and .Code sections, and it requires a main sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using static SnippetEngine.ExecutableByteCode;

namespace SnippetEngine
{
    [Serializable]
    public class SnippetLinkerException : Exception
    {
        public SnippetLinkerException() { }
        public SnippetLinkerException(string message) : base(message) { }
        public SnippetLinkerException(string message, Exception inner) : base(message, inner) { }
        protected SnippetLinkerException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    public class SnippetLinker
    {
        private List<ExecutableByteCode> Bins = new List<ExecutableByteCode>();
        /// <summary>
        /// Index of the main sheet within Bins, or null until one is bound.
        /// </summary>
        private int? MainPageId = null;
        public bool hasMainPage { get { return MainPageId != null; } }

        //storage used later for .Res Block
        private List<SnippetExecutable.ResAllocInfo> Allocs = null;
        /// <summary>
        /// Both lists stay null until BindRessourceBlock runs, so non-null means the merge has been
        /// done.
        /// </summary>
        private List<object> GlobalRessources = null;

        private volatile bool _closed=false;
        public bool Closed { get { return _closed; } }

        /// <summary>
        /// Links executable byte code to the linker instance
        /// </summary>
        /// <param name="exc"></param>
        /// <returns></returns>
        public bool BindExecutableByteCode(ExecutableByteCode exc)
        {
            // Once the resource block is bound, no more sheets are accepted, because the merge
            // covered only the sheets present at that time.
            if(_closed)
            {
                throw new SnippetLinkerException("Die Daten-Liste des Linkers ist bereits abgeschlossen. Es können keine neuen Daten eingebunden werden.");
            }

            /*
             * The parallel processing structures require lock operations!
             * Prevent threads from accessing freed memory and prevend write conflicts!
             */

            lock (Bins)
            {
                if (exc.isMainSheet)
                {
                    // A second main sheet is refused with false and is not added. The main sheet's
                    // index is the list size before Add, e.g. with two sheets already bound it
                    // becomes 2.
                    if (MainPageId != null) return false; //there should be no more than one main sheet
                    MainPageId = Bins.Count; //i.e. its position in the array
                }

                Bins.Add(exc);
            }

            return true;
        }

        public bool BindExecutableByteCode(Stream m)
        {
            // The byte code is built from the stream and then bound like any other sheet.
            ExecutableByteCode ebc = new ExecutableByteCode(m);
            return BindExecutableByteCode(ebc);
        }

        public bool BindExecutableByteCode(byte[] b)
        {
            using (MemoryStream ms = new MemoryStream(b))
            {
                return BindExecutableByteCode(ms);
            }
        }

        //linker subfunctions
        private uint addGlobalRessource(object o)
        {
            // Equal resources, as judged by List.Contains, share one global slot: if two sheets
            // hold an equal value, both allocation records get the same global id.
            if (GlobalRessources.Contains(o))
            {
                return (uint)GlobalRessources.IndexOf(o);
            }
            else
            {
                GlobalRessources.Add(o);
                return (uint)(GlobalRessources.Count - 1);
            }
        }
        public bool BindRessourceBlock()
        {
            if (Allocs!=null || GlobalRessources!=null)
            {
                throw new SnippetLinkerException("Die Daten im Linker wurden bereits gebunden.");
            }

            // After closing, later binding attempts throw, and a second call here fails the null
            // check above.
            _closed = true;

            GlobalRessources = new List<object>(); //always first in list!
            Allocs = new List<SnippetExecutable.ResAllocInfo>();

            for (ushort bin = 0; bin < Bins.Count(); bin++ )
            {
                // Each resource of each sheet gets one allocation record with the sheet index as
                // SnipId and the resource index as PrivId. PrivId therefore runs 0 to n-1 per
                // sheet, as the loader requires.
                for (ushort ri = 0; ri < Bins[bin].RessourceCount; ri++ )
                {
                    uint gId = addGlobalRessource(Bins[bin].getRessource(ri));
                    Allocs.Add(new SnippetExecutable.ResAllocInfo()
                    {
                        globalId = gId,
                        PrivId = ri,
                        SnipId = bin
                    });
                }
            }

            return true;
        }

        private bool _LinkProject(BinaryWriter bw)
        {
            if (!hasMainPage)
            {
                throw new SnippetLinkerException("Ohne eine Hauptseite, kann das Projekt nicht gelinkt werden!");
            }

            //write header...
            
            //1. signature
            bw.Write((SnippetExecutable.SnipExecSig.ToCharArray()));

            //2. format version
            bw.Write(SnippetExecutable.SnipExecMinVersion);

            //3. comp date
            bw.Write(DateTime.Now.Ticks);

            //4. is mainpage... Of course this is no execution of the mainpage (page), but a mainsheet (snippsheet)
            bw.Write(false);

            //5. add mainpage indicator... Of course this is no execution of the mainpage (page), but a mainsheet (snippsheet)
            bw.Write((int)MainPageId);

            //6. write ressource section
            bw.Write(".Res".ToCharArray());
            // Resources are written in global id order, so each one's position on reading equals
            // the globalId used in the allocation records.
            bw.Write(GlobalRessources.Count);
            for (int i = 0; i < GlobalRessources.Count(); i++)
            {
                WriteRessource(bw, GlobalRessources[i]);
            }

            //7. write allocation infos
            bw.Write(".Alloc".ToCharArray());
            bw.Write(Allocs.Count);
            for(int i = 0; i< Allocs.Count();i++)
            {
                // The field order SnipId, globalId, PrivId must match the loader.
                bw.Write(Allocs[i].SnipId);
                bw.Write(Allocs[i].globalId);
                bw.Write(Allocs[i].PrivId);
            }

            //8. write code segment sections
            bw.Write(".Code".ToCharArray());
            bw.Write(Bins.Count);
            for (int i = 0; i < Bins.Count; i++)
            {
                // Segments are written in Bins order, so their positions match the SnipId and
                // MainPageId values recorded earlier.
                bw.Write(Bins[i].Title);
                Bins[i].SaveCodeSegment(bw);
            }

            return true;
        }
        public bool LinkProject(BinaryWriter bw)
        {
            // The merge runs only while the linker is still open; calling BindRessourceBlock
            // beforehand is also allowed.
            if(Closed==false)
            {
                BindRessourceBlock();
            }

            return _LinkProject(bw);
        }

        public bool LinkProject(Stream m)
        {
            // Disposing the writer also closes the given stream.
            using (BinaryWriter bw = new BinaryWriter(m))
            {
                return LinkProject(bw);
            }
        }

        public bool LinkProject(string FileName)
        {
            using (FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write))
            {
                return LinkProject(fs);
            }
        }

        public bool LinkProject(FileInfo file)
        {
            using (FileStream fs = file.Create())
            {
                return LinkProject(fs);
            }
        }
    }
}
