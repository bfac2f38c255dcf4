using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SnippetEngine.Snippets
{
    class CStartSnippet : CompilerSnippetClass
    {
        /// <summary>
        /// Kennung des StartSnippets
        /// </summary>
        public override Guid Kennung { get { return Guid.Parse("78156A55-E94A-4C7E-9BD5-0A71A40B24A1"); } }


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
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();

                AddPlug(new Plugs(0, rdr.ReadInt64(), Plugs.PlugboxType.pt_Outbox));
            }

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
            if (getPlugs().Count() == 0)
                throw new SnippetCompilationException("Vom Start-Punkt geht keine Verbindung ab.", new CompilationErrorPosition("empty starting point", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            if (getPlugs().Count() > 1)
                throw new SnippetCompilationException("Vom Start-Punkt geht mehr als eine Verbindung ab.", new CompilationErrorPosition("overcrowded starting point", this.Id, CompilationErrorPosition.CompilationErrorType.IllegalSnippSheet));

            Plugs _socket = this.getPlugs()[0];
            if (_socket.connectedClass == null)
                throw new SnippetCompilationException("Vom Start-Punkt geht keine Verbindung ab.", new CompilationErrorPosition("empty starting point", this.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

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
            return this.getPlugs(0)[0].connectedClass.WriteInstructions(Code, safeRessource);
        }
    }
}
