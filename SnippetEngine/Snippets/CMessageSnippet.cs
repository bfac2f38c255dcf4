using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Message snippet with any number of inbox plugs (all ID 0) and one outbox plug (ID 1). Its
    /// ioMessage instruction is emitted only once; every later visit emits a backward jump to it.
    /// </summary>
    public class CMessageSnippet : CompilerSnippetClass
    {
        /// <summary>
        /// Index in the code list of this snippet's ioMessage instruction; null until the first
        /// WriteInstructions call.
        /// </summary>
        private int? alreadyWritten = null;

        /// <summary>
        /// Titel des MessageSnippets.
        /// </summary>
        public string Caption { get; private set; }
        /// <summary>
        /// Nachricht des MessageSnippets.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Kennung des MessageSnippets.
        /// </summary>
        public override Guid Kennung { get { return Guid.Parse("3A0B15B9-EF16-46F4-BB0A-158F124F90E2"); } }

        /// <summary>
        /// Lade das Snippet aus dem Snippet-Sheet.
        /// </summary>
        /// <param name="data">Daten aus dem Snippet-Sheet.</param>
        /// <returns>true bei Erfolg</returns>
        public override bool ReadFromSnippet(byte[] data)
        {
            using (MemoryStream str = new MemoryStream(data))
            using (BinaryReader rdr = new BinaryReader(str))
            {
                // Four doubles are read and discarded so the reader reaches the plug count; the
                // field order must match the sheet layout exactly.
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();

                // Inbox count. With zero, the outbox becomes getPlugs()[0], which changes what
                // Prepare checks.
                int InPlugs = rdr.ReadInt32();
                for (int i = 0; i < InPlugs; i++)
                    this.AddPlug(new Plugs(0, rdr.ReadInt64(), Plugs.PlugboxType.pt_Inbox | Plugs.PlugboxType.pt_Multi));

                // The outbox wire ID always follows the inbox IDs.
                AddPlug(new Plugs(1, rdr.ReadInt64(), Plugs.PlugboxType.pt_Outbox));

                // BinaryReader strings are length-prefixed; Caption must be read before Message.
                Caption = rdr.ReadString();
                Message = rdr.ReadString();
            }
            // Truncated data throws EndOfStreamException from the reader rather than returning
            // false.
            return true;
        }

        /// <summary>
        /// Funktion, die immer nach dem Laden aller Snippetsheets aufgerufen wird. Sie ist dafür da, dass Verbindungen
        /// in den StecknetzCodes aufgelöst, oder Informationen des Snippet zurückgegeben werden.
        /// <para>Es ist verpflichtend, diese Funktion zu definieren.</para>
        /// </summary>
        /// <param name="Informations">Informationen, die das Snippet bereitstellen will.</param>
        /// <returns>true bei Erfolg</returns>
        public override bool Prepare(out string[] Informations)
        {
            // getPlugs()[0] is the first inbox when InPlugs > 0, so the outbox check only runs
            // when that inbox is wired.
            if (this.getPlugs()[0].connectedClass != null)
            {
                // Any plug with the outbox flag and a connected snippet satisfies the rule;
                // otherwise compilation stops with a wiring error.
                bool atLeastOne = this.getPlugs().Any((Plugs p) => { return (p.plugboxType & Plugs.PlugboxType.pt_Outbox) > 0 && p.connectedClass != null; });
                if (!atLeastOne)
                    throw new SnippetCompilationException("Die Befehlskette endet nicht an einem End-Punkt", new CompilationErrorPosition("outbox empty", Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }

            Informations = new string[0];
            return true;
        }

        /// <summary>
        /// Funktion, die der Snippet-Teil der Genericode-Compilerung ist.
        /// </summary>
        /// <param name="Code">Genericode-Code, wobei sich das Snippet reinschreiben soll.</param>
        /// <param name="safeRessource">Funktion, um externe Ressource aus der VM aufzurufen.</param>
        /// <returns></returns>
        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            // Reached again, e.g. through a loop: jump back instead of emitting the message twice.
            if (alreadyWritten.HasValue)
            {
                SnippetExecutionInstruction _ins = new SnippetExecutionInstruction();
                _ins.Code = SnippetExecutionInstruction.InstructionOpCode.ioJump;
                // Offset from the jump's own index back to the message. Example: message at 5,
                // Code.Count 9, so p1 = -(9 - 5) = -4.
                _ins.p1 = Code.Count - alreadyWritten.Value; 
                _ins.p1 *= -1;
                Code.Add(_ins);
                return true;
            }
            else
            {
                int _resID = safeRessource(this.Message);
                // Must be set before recursing, so that a wire loop back to this snippet takes the
                // jump branch instead of recursing forever.
                alreadyWritten = Code.Count();
                SnippetExecutionInstruction _ins = new SnippetExecutionInstruction();
                _ins.Code = SnippetExecutionInstruction.InstructionOpCode.ioMessage;
                _ins.p1 = _resID;
                Code.Add(_ins);

                // Emission continues depth-first through the snippet on outbox ID 1; its result
                // becomes this call's result.
                return this.getPlugs(1)[0].connectedClass.WriteInstructions(Code, safeRessource);
            }
        }
    }
}
