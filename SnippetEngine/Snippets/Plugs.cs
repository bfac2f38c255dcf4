using System;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Klasse, die eine Einsteckstelle eines Snippets wiederspiegelt.
    /// </summary>
    public class Plugs
    {
        /// <summary>
        /// Plug number within its snippet; byte, so one snippet can number at most 256 distinct
        /// plug IDs.
        /// </summary>
        private byte _ID;
        private PlugboxType _plugboxType;

        /// <summary>
        /// Auflistung der Typen der Plugs.
        /// </summary>
        [Flags]
        public enum PlugboxType
        {
            /// <summary>
            /// unbestimmt.
            /// </summary>
            pt_undefined = 0x000,
            /// <summary>
            /// Eingang.
            /// </summary>
            pt_Inbox = 0x001,
            /// <summary>
            /// Ausgang.
            /// </summary>
            pt_Outbox = 0x002,
            /// <summary>
            /// Selbstbestimmt auf mehrere Eingänge.
            /// </summary>
            pt_Multi = 0x004
        }

        /// <summary>
        /// Funktion, die im Compiler bereitgestellt wird, um ein Knoten eines Kabelsatzes zu finden.
        /// </summary>
        /// <param name="WireID">ID des Knotens.</param>
        /// <returns>Plugs-Objekt ODER Null, wenn nichts gefunden wurde.</returns>
        public delegate Plugs findSnippetDelegate(long WireID);

        /// <summary>
        /// ID-Nummer des Plugs.
        /// </summary>
        public byte ID { get { return _ID; } }

        /// <summary>
        /// ID der Verbindung.
        /// </summary>
        public long WireID { get; set; }
        /// <summary>
        /// Angeschlossenes Snippet.
        /// </summary>
        public CompilerSnippetClass connectedClass { get; private set; }
        /// <summary>
        /// Angeschlossene Verbindung.
        /// </summary>
        public Plugs connectedPlug { get; private set; }

        /// <summary>
        /// ID der angeschlossenen Verbindungsknoten.
        /// </summary>
        public long connectedWireEnd { get; private set; }
        /// <summary>
        /// Typ des Plugs.
        /// </summary>
        public PlugboxType plugboxType { get { return _plugboxType; } }
        /// <summary>
        /// Snippet, dem dieses Plug gehört
        /// </summary>
        public CompilerSnippetClass Owner { get; private set; }

        /// <summary>
        /// Setter-Funktion um den Owner zu setzen.
        /// </summary>
        /// <param name="owner"></param>
        public void setOwner(CompilerSnippetClass owner)
        {
            // Called by CompilerSnippetClass.AddPlug; MakeConnection reads Owner from the plug it
            // finds.
            this.Owner = owner;
        }

        /// <summary>
        /// Konstruktor. Erstellt ein neues Plug-Objekt.
        /// </summary>
        /// <param name="id">ID des Plugs.</param>
        /// <param name="wireID">ID des anzuhängenden Verbindungsknotens.</param>
        /// <param name="plugboxType">Typ des Plugs.</param>
        public Plugs(byte id, long wireID, PlugboxType plugboxType)
        {
            // connectedWireEnd stays 0 until SimplifyConnection runs.
            this._ID = id;
            this.WireID = wireID;
            this._plugboxType = plugboxType;
        }

        /// <summary>
        /// Setzt das Plug auf den nächsten Knoten im Kabelsatz.
        /// </summary>
        /// <param name="callback">Funktion, die zum Suchen eines Knotens durch den Kabelsatz genutzt werden kann.</param>
        /// <returns>true bei Erfolg; andernfalls false.</returns>
        public bool SimplifyConnection(CWireNodeSnippet.findSnippetID callback)
        {
            CWireNodeSnippet _plugWire = callback(this.WireID);
            if (_plugWire == null)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n WireID " + WireID + " wurde nicht gefunden.", 
                    new CompilationErrorPosition("WireID not found.", ID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            // The plug must sit on a wire end, with exactly one side -1. The other side becomes
            // connectedWireEnd; e.g. left 17, right -1 gives 17. If NormalizeWire has removed
            // every middle node, that neighbour is the far end of the wire.
            if (_plugWire.left != -1 && _plugWire.right == -1)
                this.connectedWireEnd = _plugWire.left;
            else if (_plugWire.left == -1 && _plugWire.right != -1)
                    this.connectedWireEnd = _plugWire.right;
            else
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n Das eingesteckte Stecker ist ein Verbindungsstück und kein Ende.",
                    new CompilationErrorPosition("WireNode isn't start or end of a wire.", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            return true;
        }


        /// <summary>
        /// Verbindet das Plug mit seinem nächsten Plug im Snippetcode. 
        /// <para>Alle Eingänge bilden quasi eine unendlich lange Leitung.</para>
        /// </summary>
        /// <param name="callback">Funktion, die zum Suchen eines Bausteines im Snippet-Code genutzt werden kann.</param>
        /// <returns></returns>
        public bool MakeConnection(findSnippetDelegate callback)
        {
            // The callback maps the wire end ID to the plug sitting at that end.
            Plugs _found = callback(connectedWireEnd);

            if(_found == null)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet konnte nicht aufgelöst werden!\n Das nächste Snippet ist null.",
                    new CompilationErrorPosition("findSnippetDelegate returns null.", Owner.Id, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            // Set before the direction checks, so these fields are already assigned when a check
            // throws.
            this.connectedClass = _found.Owner;
            this.connectedPlug = _found;

            // Compares whole flag values, so a plug that also has pt_Multi set does not match
            // pt_Inbox here.
            if(this._plugboxType == PlugboxType.pt_Inbox && _found.plugboxType == PlugboxType.pt_Inbox)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet ist fehlerhaft!\nZwei Eingänge miteinander verbunden.", 
                    new CompilationErrorPosition("Two inbox plugs are connected", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));
            if (this._plugboxType == PlugboxType.pt_Outbox && _found.plugboxType == PlugboxType.pt_Outbox)
                throw new SnippetCompilationException("Die Verbindung zum nächsten Snippet ist fehlerhaft!\nZwei Ausgänge miteinander verbunden.",
                    new CompilationErrorPosition("Two outbox plugs are connected", WireID, CompilationErrorPosition.CompilationErrorType.WrongWireSetting));

            // Only this plug is linked; the found plug gets its link when its own MakeConnection
            // runs.
            return true;
        }
    }
}
