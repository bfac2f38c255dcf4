using SnippetEngine.Snippets;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SnippetEngine.Snippets
{
    /// <summary>
    /// Basisklasse aller Snippets, die während des Compilierens erzeugt werden.
    /// </summary>
    public abstract class CompilerSnippetClass
    {
        /// <summary>
        /// Funktion, die am Compiler übergeben wird, damit externe Ressource sicher in der VM ausgetauscht werden können.
        /// </summary>
        /// <param name="Res">Die Ressource, die registriert werden soll.</param>
        /// <returns>Index unter den die Ressource zu finden ist.</returns>
        public delegate int SafeRessource(object Res);

        /// <summary>
        /// Only AddPlug adds to this list. Insertion order is kept, and callers rely on it through
        /// getPlugs()[0].
        /// </summary>
        private List<Plugs> _plugs = new List<Plugs>();

        /// <summary>
        /// SnippetID, wie sie im Snippet-Sheet eingetragen wurde.
        /// </summary>
        public long Id;

        /// <summary>
        /// Lade das Snippet aus dem Snippet-Sheet.
        /// </summary>
        /// <param name="data">Daten aus dem Snippet-Sheet.</param>
        /// <returns>true bei Erfolg, andernfalls false.</returns>
        public abstract bool ReadFromSnippet(byte[] data);

        /// <summary>
        /// Funktion, die immer nach dem Laden aller Snippetsheets aufgerufen wird. 
        /// <para>Sie ist dafür da, dass Verbindungen in den StecknetzCodes aufgelöst, oder Informationen des Snippets zurückgegeben werden.</para>
        /// </summary>
        /// <param name="Informations">Informationen des Snippet.</param>
        /// <returns>true, bei Erfolg; andernfalls false</returns>
        public abstract bool Prepare(out string[] Informations);

        /// <summary>
        /// Funktion, die den Snippet-Teil des Genericoder übersetzt bzw. die Schritte des Algorithmus zum SnippetExecutionCode abarbeitet.
        /// </summary>
        /// <param name="Code">Bytecode, woran das Snippet die Instruktion anhängen soll.</param>
        /// <param name="safeRessource">Funktion, mit der Klassen sicher auf externe Ressoucen zugreifen kann.</param>
        /// <returns>true, bei erfolg; andernfalls false</returns>
        public abstract bool WriteInstructions(List<SnippetExecutionInstruction> Code, SafeRessource safeRessource);

        /// <summary>
        /// Globale Kennung des Snippet.
        /// </summary>
        public virtual Guid Kennung { get; }

        /// <summary>
        /// Hängt eine Steckdose oder Stecker an das Snippet an.
        /// </summary>
        /// <param name="plug">Plugsdosen/Pugs-Objekt, das das Snippet anhängen soll.</param>
        protected void AddPlug(Plugs plug)
        {
            // The owner is set first because a peer's MakeConnection reaches this snippet only
            // through Owner.
            plug.setOwner(this);
            _plugs.Add(plug);
        }

        /// <summary>
        /// Gibt alle Verbindungsobjekte zurück.
        /// </summary>
        /// <returns>Array von Plugs.</returns>
        public Plugs[] getPlugs()
        {
            
            // ToArray returns a new array, so changing it does not change the list; the Plugs
            // objects themselves are shared.
            return _plugs.ToArray();
        }

        /// <summary>
        /// Gibt die Verbindungsobjekte zurück, die die gegebene ID beinhalten.
        /// </summary>
        /// <param name="id">ID der Verbindung.</param>
        /// <returns>Arrary von Plugs</returns>
        public Plugs[] getPlugs(int id)
        {
            // Several plugs can share an ID (all inboxes use 0). With no match the array is empty,
            // so indexing [0] throws.
            return _plugs.Where((Plugs a) => { return a.ID == id; }).ToArray();
        }

        /// <summary>
        /// Setzt alle Plugs auf den Stand, der die Nodeverbindungen möglichst vereinfacht.   
        /// </summary>
        /// <param name="callback">Funktion, die eine Suche der Node-Snippets durchführt.</param>
        public void SimplifyConnection(CWireNodeSnippet.findSnippetID callback)
        {
            // Must run before MakeConnection, which looks up the connectedWireEnd set here.
            foreach (Plugs _plug in _plugs)
            {
                _plug.SimplifyConnection(callback);
            }
        }

        /// <summary>
        /// Verbindet alle Plugs miteinander.
        /// </summary>
        /// <param name="callback">Funktion, die eine Suche der Snippetkomponenten durchführt.</param>
        public void MakeConnection(Plugs.findSnippetDelegate callback)
        {
            // Each plug sets only its own connection fields; the peer plug is filled in when its
            // owner's MakeConnection runs.
            foreach (Plugs _plug in _plugs)
            {
                _plug.MakeConnection(callback);
            }
        }
    }
}
