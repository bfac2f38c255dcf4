/*
 * Loads plug-ins through MEF from the assemblies of the given types and answers their callback
 * requests against one EVRENO_Projekt. Callback maps each callback type to a delegate that closes
 * over the project, Vars, FileName and Status. Plug-ins therefore read and change the very objects
 * a test then inspects. Script commands run through ptExecuteCmd receive Callback itself, so
 * nested commands reach the same host.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using EVRENO;
using EVRENO.Contracts;

namespace Tests
{
    /// <summary>
    /// Spielt den Host: beantwortet die Callbacks wie MainWindow.getDelegate über ein Projekt
    /// und lädt die Plug-ins über MEF wie das Programm.
    /// </summary>
    public class TestHost
    {
        public readonly EVRENO_Projekt Projekt;
        /// <summary>
        /// Keys are a name and an instance joined by an underscore, which is how ptgetVar looks
        /// them up.
        /// </summary>
        public readonly Dictionary<string, object> Vars = new Dictionary<string, object>();
        /// <summary>
        /// Returned for every file-dialog request, whatever its type, title or filter.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Shared log for UpdateUI calls and every communicator call, written as text lines.
        /// </summary>
        public readonly List<string> Status = new List<string>();

        /// <summary>
        /// ComposeParts in the constructor fills these lists with every matching export found in
        /// the catalogued assemblies.
        /// </summary>
        [ImportMany(typeof(TeilnehmerLoader))] public List<TeilnehmerLoader> TeilnehmerLoaders = new List<TeilnehmerLoader>();
        [ImportMany(typeof(AufgabenLoader))] public List<AufgabenLoader> AufgabenLoaders = new List<AufgabenLoader>();
        [ImportMany(typeof(TestLoader))] public List<TestLoader> TestLoaders = new List<TestLoader>();
        [ImportMany(typeof(TaskAnalyzer))] public List<TaskAnalyzer> Analyzers = new List<TaskAnalyzer>();
        [ImportMany(typeof(AnalyzeFilter))] public List<AnalyzeFilter> Filters = new List<AnalyzeFilter>();
        [ImportMany(typeof(SkriptCommand))] public List<SkriptCommand> Commands = new List<SkriptCommand>();

        public TestHost(EVRENO_Projekt projekt, params Type[] plugins)
        {
            Projekt = projekt;
            // Only the assemblies of the passed types are searched, so a test must pass one type
            // from each plug-in assembly it needs.
            var catalog = new AggregateCatalog(plugins.Select(t => new AssemblyCatalog(t.Assembly)));
            new CompositionContainer(catalog).ComposeParts(this);
        }

        /// <summary>
        /// Single throws unless exactly one element of the list is of type T.
        /// </summary>
        public T Plugin<T>(IEnumerable<object> list) { return list.OfType<T>().Single(); }

        public Delegate Callback(EVRENO_CallbackTypes typ)
        {
            switch (typ)
            {
                // First throws InvalidOperationException when no task has the ID, instead of
                // returning null.
                case EVRENO_CallbackTypes.ptgetTaskById: return new EVRENO_getTaskById(id => Projekt.Aufgaben.First(a => a.ID == id));
                case EVRENO_CallbackTypes.ptgetTeilnehmerById: return new EVRENO_getTeilnehmerById(id => Projekt.Teilnehmer.First(a => a.ID == id));
                case EVRENO_CallbackTypes.ptgetTasks: return new EVRENO_getTasks(() => Projekt.Aufgaben.ToArray());
                case EVRENO_CallbackTypes.ptnewTask: return new EVRENO_NewTask(() => Projekt.Aufgaben.AddNew());
                case EVRENO_CallbackTypes.ptgetTaskTypes: return new EVRENO_getTaskTypes(() => Projekt.AufgabenTypen.ToArray());
                case EVRENO_CallbackTypes.ptaddNewTaskType: return new EVRENO_addNewTaskType(() => Projekt.AufgabenTypen.AddNew());
                case EVRENO_CallbackTypes.ptgetKomps: return new EVRENO_enumKompetenz(() => Projekt.Kompetenzen.ToArray());
                // Names are compared after ToLower on both sides; when none matches, the result is
                // null.
                case EVRENO_CallbackTypes.ptgetKompByName: return new EVRENO_getKompetenzByName(n => Projekt.Kompetenzen.FirstOrDefault(k => k.Name.ToLower() == n.ToLower()));
                case EVRENO_CallbackTypes.ptgetDataCore: return new EVRENO_GetDataCore(() => Projekt.Data.Select(d => d.getDataSet()).ToArray());
                case EVRENO_CallbackTypes.ptsetDataCore:
                    // Clears all rows, then rebuilds each one by resolving participant and task
                    // IDs to project objects with First.
                    return new EVRENO_SetDataCore(data =>
                    {
                        Projekt.Data.Clear();
                        Projekt.Data.AddRange(data.Select(d => new EVRENO.EVRENO_TestData(Projekt)
                        {
                            teilnehmer = Projekt.Teilnehmer.First(t => t.ID == d.Teilnehmer),
                            aufgaben = Projekt.Aufgaben.First(a => a.ID == d.Aufgaben),
                            Versuch = d.Versuch,
                            Punkte = d.Punkte
                        }));
                    });
                case EVRENO_CallbackTypes.ptUpdateUI: return new EVRENO_UpdateUI(ui => Status.Add("UpdateUI " + ui));
                // For example, name "punkte" with instance 2 reads Vars["punkte_2"]; a missing key
                // gives null.
                case EVRENO_CallbackTypes.ptgetVar: return new EVRENO_getVar((n, inst) => Vars.ContainsKey(n + "_" + inst) ? Vars[n + "_" + inst] : null);
                case EVRENO_CallbackTypes.ptFileDialog: return new EVRENO_FileDialog((typ2, title, filter) => FileName);
                // Each request gets a new Communicator, but all of them write to the same Status
                // list.
                case EVRENO_CallbackTypes.ptStatusCommunicator: return new EVRENO_CreateStatusCommunicator(() => new Communicator(Status));
                case EVRENO_CallbackTypes.ptExecuteCmd:
                    // Name must match exactly and the command must accept the line. Select is
                    // lazy, so FirstOrDefault runs only the first match, and null comes back when
                    // none match.
                    return new EVRENO_ExecuteCommand((name, line) => Commands.Where(c => c.getCommandName() == name && c.canUseCommandLine(line)).Select(c => c.executeCommand(line, Callback)).FirstOrDefault());
            }
            // Callback types without a case get null.
            return null;
        }

        /// <summary>
        /// Turns each set, increment and dispose call into one text line in the shared log;
        /// getValue returns null.
        /// </summary>
        class Communicator : StatusCommunicator
        {
            readonly List<string> _log;
            public Communicator(List<string> log) { _log = log; }
            public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, int value) { _log.Add(part + " " + vid + " " + value); }
            public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, string value) { _log.Add(part + " " + vid + " " + value); }
            public void setValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid, bool value) { _log.Add(part + " " + vid + " " + value); }
            public object getValue(StatusCommunicator_PartIdentifier part, StatusCommunicator_ValueIdentifier vid) { return null; }
            public void incProgValue(int inc) { _log.Add("inc " + inc); }
            public void Dispose() { _log.Add("disposed"); }
        }
    }
}
