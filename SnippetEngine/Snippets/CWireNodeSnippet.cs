using System;
using System.Collections.Generic;
using System.IO;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Typ des CWireNodeSnippet.
    /// </summary>
    public enum WireNodeType
    {
        /// <summary>
        /// Knoten
        /// </summary>
        Node, 
        /// <summary>
        /// Start eines Kabelsatz.
        /// </summary>
        PlugStart,
        /// <summary>
        /// Ende eines Kabelsatz.
        /// </summary>
        PlugEnd,
        /// <summary>
        /// Bereits gesteckter Knoten, am Ende des Kabelsatz.
        /// </summary>
        Plugged
    }

    /// <summary>
    /// CompilerSnippet, das einen Knoten im Kabelsatz beschreibt.
    /// </summary>
    public class CWireNodeSnippet : CompilerSnippetClass
    {
        /// <summary>
        /// Funktion, die im Compiler bereitgestellt wird, um ein Knoten eines Kabelsatzes zu finden.
        /// </summary>
        /// <param name="id">ID des Knotens.</param>
        /// <returns>CWireNodeSnippet-Klasse, oder Null, wenn nichts gefunden wurde.</returns>
        public delegate CWireNodeSnippet findSnippetID(long id);

        /// <summary>
        /// Typ des Snippets.
        /// </summary>
        public WireNodeType NodeType { get; private set; }
        /// <summary>
        /// ID des Snippets.
        /// </summary>
        public long OwnID;
        /// <summary>
        /// ID des Snippets, das als vorherigen Knoten gilt.
        /// </summary>
        public long left;
        /// <summary>
        /// ID des SNippets, das als nächstfolgenden Knoten gilt.
        /// </summary>
        public long right;

        /// <summary>
        /// Kennung des Snippet.
        /// </summary>
        public override Guid Kennung { get { return Guid.Parse("{00E8CD7F-1A4E-46D7-93AA-9D94D8ACAB78}"); } }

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
                // Four doubles are read and discarded to reach the node fields; the layout must
                // match the sheet.
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();
                rdr.ReadDouble();

                // The enum cast does not validate, so numbers outside WireNodeType are kept as
                // they are.
                int _TypeNr = rdr.ReadInt32();
                this.NodeType = (WireNodeType)_TypeNr;
                // -1 in left or right means "no neighbour"; NormalizeWire and
                // Plugs.SimplifyConnection both rely on this.
                this.OwnID = rdr.ReadInt64();
                this.left = rdr.ReadInt64();
                this.right = rdr.ReadInt64();
            }

            return true;
        }

        /// <summary>
        /// Removes this node from its wire by linking its two neighbours to each other. Returns
        /// true only when both neighbours were found and relinked; false for wire ends or when one
        /// neighbour is missing; throws when both are missing.
        /// </summary>
        public bool NormalizeWire(findSnippetID callback)
        {
            // Wire ends are never removed, because Plugs.SimplifyConnection needs exactly one -1
            // side to recognise an end.
            if (this.left == -1 || this.right == -1) return false;

            CWireNodeSnippet _left = callback(this.left);
            CWireNodeSnippet _right = callback(this.right);

            // Both IDs are set but neither resolves, so the node is orphaned.
            if (_left == null && _right == null)
            {
                throw new SnippetCompilationException("Ungülte Verbindung im Kabelsatz!\nLinke und rechte Seite eines Knoten sind null.",
                    new CompilationErrorPosition("Verwaister Node im Kabelsatz. Left und Right ist null", this.OwnID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            }

            // Example: A-B-C, normalizing B gives A.right = C and C.left = A. B keeps its own left
            // and right, so it still points into the wire.
            if (_left != null && _right != null)
            {
                _left.right = this.right;
                _right.left = this.left;

                return true;
            }

            // Only one neighbour resolved: nothing is changed.
            return false;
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
            Informations = new string[0];
            return true;
        }

        /// <summary>
        /// Knoten im Kabelsatz erzeugen selbst keine Instruktionen.
        /// </summary>
        /// <param name="Code">Genericode-Code, wobei sich das Snippet reinschreiben soll.</param>
        /// <param name="safeRessource">Funktion, um externe Ressource aus der VM aufzurufen.</param>
        /// <returns></returns>
        public override bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource)
        {
            // Wire nodes produce no code, so emission must never be routed into one.
            throw new NotSupportedException();
        }
    }
}
