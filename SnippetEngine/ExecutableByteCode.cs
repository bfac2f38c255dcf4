/*
 * Holds a compiled snippet program as a table of resources (strings, numbers, booleans and
 * expressions) and an array of instructions. It can load and save it in a binary layout: signature
 * characters, a revision short, the title, the main-sheet flag, the count and tagged resources, a
 * ".Code" marker, then the count and raw bytes of each instruction. Loading reads the same order
 * back and checks the signature and version parts before it reads anything else. Execute walks the
 * instructions from index 0, taking operands from the resource table by index, keeping a local
 * argument stack and storing values in LastResult. It reaches the caller through two delegates:
 * one for output and one for loading other sheets by name.
 */
using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SnippetEngine
{
    public class ExecutableByteCode
    {
        /// <summary>
        /// Each value is written as a single byte tag before its resource data, so these numbers
        /// are part of the file format; renumbering them would misread files already saved.
        /// </summary>
        internal enum RessourceType : int
        {
            rtString = 0,
            rtInt32 = 1,
            rtInt64 = 2,
            rtDouble = 3,
            rtBool = 4,
            rtExpression = 5
        }


        /// <summary>
        /// Indexed by the instruction operands p1 and p2; entries are of the types WriteRessource
        /// and ReadRessource handle.
        /// </summary>
        private object[] _Ressources;

        /// <summary>
        /// Written after the signature; loading rejects files whose revision is higher than this,
        /// while lower or equal ones are accepted.
        /// </summary>
        const short internalRevisionNumber = 1;
        /// <summary>
        /// The loader checks this in two parts: every character except the last two, then the last
        /// two ("01") as a major version that must match exactly.
        /// </summary>
        const string ExecFileSig = "secb/pe/01";

        /// <summary>
        /// Starts empty so CanExecute is false until code is supplied or loaded.
        /// </summary>
        SnippetExecutionInstruction[] _Code = new SnippetExecutionInstruction[0];


        /// <summary>
        /// Set by ioPerformCalc, ioInvokeFunction and ioLongCall; it stays null if none of them has
        /// run, and keeps its value between Execute calls.
        /// </summary>
        object _LastResult = null;
        bool _isMainSheet = false ;

        /// <summary>
        /// Stores the given array references as they are.
        /// </summary>
        internal ExecutableByteCode(SnippetExecutionInstruction[] Code, object[] Ressources)
        {
            _Code = Code;
            _Ressources = Ressources;

        }

        /// <summary>
        /// Reads from the reader's current position and leaves the reader open for the caller.
        /// </summary>
        public ExecutableByteCode(BinaryReader br)
        {
            LoadFromStreamReader(br, out _Ressources, out _Code);
        }

        /// <summary>
        /// Erstellt ein neues ExecutableByteCode-Objekt aus dem spezifizierten Stream
        /// </summary>
        /// <param name="m">Der einzulesende Stream</param>
        public ExecutableByteCode(Stream m)
        {
            // Disposing the BinaryReader also closes the stream m.
            using (BinaryReader br = new BinaryReader(m))
            {
                LoadFromStreamReader(br, out _Ressources, out _Code);
            }
        }

        public ExecutableByteCode(String FileName)
        {
            using (FileStream m = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(m))
                {
                    LoadFromStreamReader(br, out _Ressources, out _Code);
                }
            }
        }

        internal void setMainSheet()
        {
            _isMainSheet = true;
        }

        public bool isMainSheet
        {
            get
            {
                return _isMainSheet;
            }
        }

        public string Title { get; internal set; }

        /// <summary>
        /// Writes a tag byte followed by the value. For a type it does not handle, such as null or
        /// a float, it writes nothing and returns false. Types are matched exactly, so a boxed
        /// short does not match int.
        /// </summary>
        internal static bool WriteRessource(BinaryWriter bw, object o)
        {
            if (o is string)
            {
                var rt = RessourceType.rtString ;

                bw.Write((byte)rt);
                bw.Write(o as string);
                return true;
            }
            else if (o is int)
            {
                var rt = RessourceType.rtInt32;

                bw.Write((byte)rt);
                bw.Write((int)o);
                return true;
            }
            else if (o is Int64)
            {
                var rt = RessourceType.rtInt64;

                bw.Write((byte)rt);
                bw.Write((Int64)o);
                return true;
            }
            else if (o is bool)
            {
                var rt = RessourceType.rtBool;

                bw.Write((byte)rt);
                bw.Write((bool)o);
                return true;
            }

            else if (o is double)
            {
                var rt = RessourceType.rtDouble;

                bw.Write((byte)rt);
                bw.Write((double)o);
                return true;
            }
            else if (o is ExpressionClass)
            {
                var rt = RessourceType.rtExpression;
                byte[] blob = (o as ExpressionClass).BringToBytes();

                bw.Write((byte)rt);
                // The Int32 length prefix lets ReadRessource take exactly the expression's bytes.
                bw.Write(blob.Count());
                bw.Write(blob);



                return true;
            }
            return false;
        }


        /// <summary>
        /// Reverses WriteRessource. An unknown tag returns null and reads nothing past the tag
        /// byte.
        /// </summary>
        internal static object ReadRessource(BinaryReader br)
        {
            byte b = br.ReadByte();
            var rt = ((RessourceType)b);

            switch (rt)
            {
                case RessourceType.rtBool:
                    return br.ReadBoolean();
                case RessourceType.rtDouble:
                    return br.ReadDouble();
                case RessourceType.rtInt32:
                    return br.ReadInt32();
                case RessourceType.rtInt64:
                    return br.ReadInt64();
                case RessourceType.rtString:
                    return br.ReadString();
                case RessourceType.rtExpression:
                    int size = br.ReadInt32();
                    byte[] blob = br.ReadBytes(size);
                    ExpressionClass exp = ExpressionClass.LoadFromBytes(blob);
                    return exp;
            }
            return null;
        }

        /// <summary>
        /// id is a zero-based index into the resource table; an id outside it throws.
        /// </summary>
        internal object getRessource(int id)
        {
            return _Ressources[id];
        }

        internal int RessourceCount
        {
            get
            {
                return _Ressources.Count();
            }
        }

        internal void setRessources(object[] res)
        {
            _Ressources = res;
        }


        /// <summary>
        /// FileMode.Create overwrites any existing file.
        /// </summary>
        public bool SaveToFile(string FileName)
        {

            using (FileStream bw = new FileStream(FileName, FileMode.Create, FileAccess.Write))
            {
                return SaveToStream(bw);
            }
        }

        /// <summary>
        /// Disposing the BinaryWriter also closes s.
        /// </summary>
        public bool SaveToStream(Stream s)
        {
            using (BinaryWriter bw = new BinaryWriter(s))
            {
                return SaveToStream(bw);
            }
        }

        /// <summary>
        /// The signature is written as characters with the writer's encoding. A null Title is
        /// stored as an empty string. The writer is left open, and the result is true whenever no
        /// exception is thrown.
        /// </summary>
        public bool SaveToStream(BinaryWriter bw)
        {
            bw.Write(ExecFileSig.ToCharArray());

            bw.Write(internalRevisionNumber);
            bw.Write(Title ?? "");
            bw.Write(_isMainSheet);
            int i;
            i = _Ressources.Count();
            bw.Write(i);
            for (int j = 0; j < i; j++)
            {
                WriteRessource(bw, _Ressources[j]);
            }
            // Marker that LoadFromStreamReader checks to confirm that the resource section ended
            // where expected.
            bw.Write(".Code".ToCharArray());
            i = _Code.Count();
            bw.Write(i);
            for (int j = 0; j < i; j++)
            {
                // Instructions carry no length prefix; the loader works out each size from its
                // first two bytes.
                byte[] x = _Code[j].BringToBytes();
                bw.Write(x);
            }

            return true;
        }

        /// <summary>
        /// Writes only the instruction count and bytes, without a header or resources;
        /// LoadCodeSegment reads this back.
        /// </summary>
        internal void SaveCodeSegment(BinaryWriter bw)
        {
            int i;

            i = _Code.Count();
            bw.Write(i);
            for (int j = 0; j < i; j++)
            {
                byte[] x = _Code[j].BringToBytes();
                bw.Write(x);
            }
        }

        /// <summary>
        /// Besides filling the two out arrays, it sets Title and _isMainSheet directly. A failing
        /// check throws InvalidDataException rather than returning false.
        /// </summary>
        bool LoadFromStreamReader(BinaryReader br, out object[] Ressources, out SnippetExecutionInstruction[] CodeSegment)
        {
            var res = new List<object>();
            var cs = new List<SnippetExecutionInstruction>();


            // Reads the signature without its last two characters, which are checked separately
            // below.
            var sigs1 = br.ReadChars(ExecFileSig.Length - 2);

            var sigs2 = new string(sigs1);
            var target = ExecFileSig.Substring(0, ExecFileSig.Length - 2);

            if (sigs2 != target)
                throw new InvalidDataException("Das Dateiformat ist ungültig! Das SnippetBinary konnte nicht geöffnet werden.\n" + sigs2 + " ist keine bekannte Datei-Signatur.");


            // The last two signature characters act as the major version and must be exactly "01".
            sigs1 = br.ReadChars(2);

            sigs2 = new string(sigs1);
            target = "01";

            
            if (sigs2 != target)
                throw new InvalidDataException("Die Hauptdateiversion der Snippet-Binary ist höher, als die maximale Hauptdateiversionsnummer, die von dieser Libary verarbeitet werden kann.\n" +
                    "Suchen Sie im Internet nach einer neueren Version des SnippetEngine-Libarys.");

            var helpRev = br.ReadInt16();
            if (helpRev > internalRevisionNumber)
                throw new InvalidDataException("Die Nebendateiversion der Snippet-Binary ist höher, als die maximale Nebendateiversionnummer, die von dieser Library verarbeitet werden kann.\n"+
                    " Suchen Sie im Internet nach einer neueren Version des SnippetEngine-Librarys.");

            // The title and flag are read in the same order that SaveToStream wrote them.
            var ttl = br.ReadString();
            bool isMainSheet = br.ReadBoolean();
            Title = ttl;
            _isMainSheet = isMainSheet;
            int count;

            count = br.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                var ress = ReadRessource(br);

                res.Add(ress);
            }

            // A wrong resource count or an unreadable resource shifts the position, so this marker
            // check fails.
            sigs1 = br.ReadChars(".Code".Length);
            sigs2 = new string(sigs1);
            if (sigs2 != ".Code")
                throw new InvalidDataException("Der Einstiegspunkt ins Code-Segement ist fehlerhalft!");


            count = br.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                // The two header bytes determine the full instruction size, which includes them.
                // For example, if CalcSize returns 6, four more bytes are read and joined after
                // the header into a 6-byte array for LoadFromBytes.
                var ct = br.ReadBytes(2);

                var size = SnippetExecutionInstruction.CalcSize(ct);
                byte[] sep = br.ReadBytes(size - 2);


                byte[] theins = new byte[size];
                ct.CopyTo(theins, 0);
                sep.CopyTo(theins, 2);


                var q = SnippetExecutionInstruction.LoadFromBytes(theins);
                cs.Add(q);

            }
            CodeSegment = cs.ToArray();
            Ressources = res.ToArray();

            return true;
        }

        /// <summary>
        /// Same instruction loop as in LoadFromStreamReader, but for a bare segment written by
        /// SaveCodeSegment, with no signature or resources.
        /// </summary>
        internal static SnippetExecutionInstruction[] LoadCodeSegment(BinaryReader br)
        {
            var cs = new List<SnippetExecutionInstruction>();

            int count = br.ReadInt32();

            for (int i = 0; i < count; i++)
            {
                var ct = br.ReadBytes(2);

                var size = SnippetExecutionInstruction.CalcSize(ct);
                byte[] sep = br.ReadBytes(size - 2);


                byte[] theins = new byte[size];
                ct.CopyTo(theins, 0);
                sep.CopyTo(theins, 2);


                var q = SnippetExecutionInstruction.LoadFromBytes(theins);
                cs.Add(q);

            }

            return (cs.ToArray());
        }

        public bool CanExecute
        {
            get
            {
                return _Code.Length != 0;
            }
        }

        public object LastResult
        {
            get
            {
                return _LastResult;
            }
        }

        public delegate bool OutputDelegate(object OutputData);
        public delegate object RequireDataDelegate(string data);

        /// <summary>
        /// inptr is incremented after every instruction, so jumps add their offset minus one. For
        /// example, at 3 with ioJump p1 = 2, inptr becomes 4 and then 5. The loop stops only on
        /// ioTerminate or a false ioIf, so the code must reach one of them before running past the
        /// end of the array. The stack is local and starts empty on each call. The method returns
        /// true whenever it ends without an exception.
        /// </summary>
        public bool Execute(OutputDelegate outputDelegate, RequireDataDelegate requireData)
        {
            bool _Terminated = false;
            int inptr = 0;
            var _stack = new List<object>();
            do
            {
                var Instr = _Code[inptr];
                switch (Instr.Code)
                {
                    case SnippetExecutionInstruction.InstructionOpCode.ioTerminate:
                        _Terminated = true;
                        break;

                    // A false condition stops the whole program instead of skipping ahead; a
                    // missing boolean throws with the expression's error name.
                    case SnippetExecutionInstruction.InstructionOpCode.ioIf:
                        {
                            var cls = _Ressources[Instr.p1] as ExpressionClass;
                            var result = cls.ExecuteBool();
                            if (!result.HasValue)
                                throw new ExpressionExecutionEngineException("Der Ausdruck lieferte keine boolsches Ergebnis.\nFehler:" + Enum.GetName(typeof(ErrorStats), cls.errors));
                            else
                            {
                                if (!result.Value)
                                    _Terminated = true;
                            }
                        }
                        break;

                    // When the condition is true, execution falls through to the next instruction;
                    // when it is false, it jumps by p2 relative to this instruction.
                    case SnippetExecutionInstruction.InstructionOpCode.ioIfElse:
                        {
                            var cls = _Ressources[Instr.p1] as ExpressionClass;
                            var result = cls.ExecuteBool();
                            if (!result.HasValue)
                                throw new ExpressionExecutionEngineException("Der Ausdruck lieferte keine boolsches Ergebnis.\nFehler:" + Enum.GetName(typeof(ErrorStats), cls.errors));
                            else
                            {
                                if (!result.Value)
                                    inptr += Instr.p2 - 1;
                            }
                        }
                        break;

                    // p1 is a relative offset; a zero or negative value loops back.
                    case SnippetExecutionInstruction.InstructionOpCode.ioJump:
                        inptr += Instr.p1 - 1;
                        break;


                    // The delegate's bool result is ignored.
                    case SnippetExecutionInstruction.InstructionOpCode.ioMessage:
                        outputDelegate(_Ressources[Instr.p1]);
                        break;

                    case SnippetExecutionInstruction.InstructionOpCode.ioPerformCalc:
                        {
                            var cls = _Ressources[Instr.p1] as ExpressionClass;
                            _LastResult = cls.Execute();
                        }
                        break;

                    // Pushes the expression's value for a later ioInvokeFunction.
                    case SnippetExecutionInstruction.InstructionOpCode.ioLoadStackBase:
                        _stack.Add((_Ressources[Instr.p1] as ExpressionClass).Execute());
                        break;

                    // p2 indexes an int resource that holds the argument count, and p1 names the
                    // function. The top count values are taken in push order: a stack [a, b, c]
                    // with count 2 gives args [b, c] and leaves [a].
                    case SnippetExecutionInstruction.InstructionOpCode.ioInvokeFunction:
                        {
                            int count = (int)_Ressources[Instr.p2];
                            object[] args = _stack.GetRange(_stack.Count - count, count).ToArray();
                            _stack.RemoveRange(_stack.Count - count, count);
                            _LastResult = ExpressionExecutionEngine._Invoke(_Ressources[Instr.p1] as string, args);
                        }
                        break;

                    // Asks the host for the sheet named by p1, using the "sh:" prefix. That sheet
                    // runs with the same delegates, and its LastResult is copied here. If the host
                    // returns null, a message is sent to the output delegate and execution
                    // continues.
                    case SnippetExecutionInstruction.InstructionOpCode.ioLongCall:
                        {
                            string data = (_Ressources[Instr.p1] as string);
                            object m = requireData("sh:" + data);
                            if (m != null)
                            {
                                var sheet = (m as ExecutableByteCode);
                                sheet.Execute(outputDelegate, requireData);
                                _LastResult = sheet.LastResult;
                            }
                            else
                                outputDelegate("!!!Sprung: " + data + " nicht gefunden!");

                        }
                        break;
                }
                inptr++;

            } while (!_Terminated);
            return true;
        }
    }
}
