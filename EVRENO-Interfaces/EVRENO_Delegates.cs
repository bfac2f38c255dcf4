using System;
using System.Linq;

namespace EVRENO.Contracts
{
    /// <summary>
    /// A pointer to the 'getTeilnehmerById'-function
    /// </summary>
    /// <param name="id">the id of a specified Teilnehmer</param>
    /// <returns>null or the Teilnehmer with the given ID</returns>
    public delegate EVRENO_Teilnehmer EVRENO_getTeilnehmerById(int id);

    /// <summary>
    /// A pointer to the 'getTaskTypes'-function
    /// </summary>
    /// <returns>An array with all aufgabentypen</returns>
    public delegate EVRENO_Task[] EVRENO_getTaskTypes();

    /// <summary>
    /// A pointer to the 'addNewTaskType'-function
    /// </summary>
    /// <returns>A new aufgabe-type object. <c>==null when not created</c></returns>
    public delegate EVRENO_Task EVRENO_addNewTaskType();

    /// <summary>
    /// A pointer to the 'getTaskById'-function
    /// </summary>
    /// <param name="id">the id of the aufgabe object</param>
    /// <returns>The aufgabe object or <c>==null</c> when not found</returns>
    public delegate EVRENO_TestTask EVRENO_getTaskById(int id);

    /// <summary>
    /// A pointer to the 'getTasks'-function
    /// </summary>
    /// <returns>All aufgaben in an array</returns>
    public delegate EVRENO_TestTask[] EVRENO_getTasks();

    /// <summary>
    /// A pointer to the 'newTask'-function
    /// </summary>
    /// <returns><c><![CDATA[object != null]]></c> when a task was created</returns>
    public delegate EVRENO_TestTask EVRENO_NewTask();

    /// <summary>
    /// A pointer to the 'getKompetenzById'-function
    /// </summary>
    /// <param name="id">the KompetenzID or -1</param>
    /// <returns>the Kompetenz-Object or null, when not found</returns>
    public delegate EVRENO_Kompetenz EVRENO_getKompetenzByID(int id);

    /// <summary>
    /// A pointer to the 'getKompetenzByName'-function
    /// </summary>
    /// <param name="name">The name of the Kompetenz</param>
    /// <returns>the Kompetenz-Object or null, when not found</returns>
    public delegate EVRENO_Kompetenz EVRENO_getKompetenzByName(string name);
    
    /// <summary>
    /// A pointer to the okmpetenz enumerator function
    /// </summary>
    /// <returns>An array of the available Kompetenzes</returns>
    public delegate EVRENO_Kompetenz[] EVRENO_enumKompetenz();

    /// <summary>
    /// A pointer to the 'canExecuteCmd'-function
    /// </summary>
    /// <param name="cmdName">The command to check</param>
    /// <returns>true when the command can be executed by the current engine</returns>
    public delegate bool EVRENO_canExecuteCommand(string cmdName);

    /// <summary>
    /// A pointer to the 'executeCmd'-function
    /// </summary>
    /// <param name="cmdName">The command to execute</param>
    /// <param name="cmdLine">additional options</param>
    /// <returns><b>Return a value corresponding to an other value from the engine!</b></returns>
    public delegate object EVRENO_ExecuteCommand(string cmdName, string cmdLine);

    /// <summary>
    /// A pointer to the 'getDataCore'-function
    /// </summary>
    /// <returns>A list of datasets</returns>
    public delegate TestDataSet[] EVRENO_GetDataCore();

    /// <summary>
    /// A pointer to the 'setDataCore'-function
    /// </summary>
    /// <param name="data">A list of datasets</param>
    public delegate void EVRENO_SetDataCore(TestDataSet[] data);

    /// <summary>
    /// A pointer to the 'setVar'-function
    /// </summary>
    /// <param name="varName">The variables name</param>
    /// <param name="instance">The Instance of the tool or null</param>
    /// <param name="data">The data to be set</param>
    public delegate void EVRENO_setVar(string varName, string instance, object data);

    /// <summary>
    /// A pointer to the 'getVar'-function
    /// </summary>
    /// <param name="varName">The variable name</param>
    /// <param name="instance">The Instance of the tool or null</param>
    /// <returns><i>null</i> or the data behind the variable name</returns>
    public delegate object EVRENO_getVar(string varName, string instance);

    /// <summary>
    /// A pointer to the 'existsVar'-function
    /// </summary>
    /// <param name="varName">The variable name</param>
    /// <param name="instance">The Instance of the tool or null</param>
    /// <returns><i>true</i>, if the variable (data item) exists</returns>
    public delegate bool EVRENO_existsVar(string varName, string instance);

    /// <summary>
    /// A pointer to the 'updateUI'-function
    /// </summary>
    /// <param name="UIElements">Which elements should be updated?</param>
    public delegate void EVRENO_UpdateUI(EVRENO_UpdateUIVis UIElements);

    /// <summary>
    /// A pointer to the 'InvokeResult'-function
    /// </summary>
    /// <param name="Titel">A titel for the result</param>
    /// <param name="result">the result</param>
    /// <returns>needs to return true normaly, otherwise the system might call reinvoke</returns>
    public delegate bool EVRENO_InvokeResult(string Titel, EVRENO_ResultData result);

    /// <summary>
    /// A pointer to the 'newSC'-function
    /// </summary>
    /// <returns>a new Statuscommunicator</returns>
    public delegate StatusCommunicator EVRENO_CreateStatusCommunicator();

    /// <summary>
    /// A pointer to the 'CreateFileDialog'-function
    /// </summary>
    /// <param name="typ">What should the dialog be able to do</param>
    /// <param name="title">What the dialog is for</param>
    /// <param name="filter">the filter to use for file sellection</param>
    /// <returns>null or the file to open/store/select</returns>
    public delegate string EVRENO_FileDialog(EVRENO_DialogTyp typ, string title, string filter);

    /// <summary>
    /// A pointer to the 'ShowMassage'-function
    /// </summary>
    /// <param name="title">the title for the massage</param>
    /// <param name="message">the massage itself</param>
    /// <param name="buttons">the buttons to be displayed</param>
    /// <param name="image">the image to be displayed</param>
    /// <returns>the resulting button clicked</returns>
    public delegate EVRENO_MessageBoxResult EVRENO_ShowMessage(string title, string message, EVRENO_MessageBoxButton buttons, EVRENO_MessageBoxImage image);

    /// <summary>
    /// A pointer to the 'getFilters'-function
    /// </summary>
    /// <returns>all filters</returns>
    public delegate AnalyzeFilter[] EVRENO_getFilters();

    /// <summary>
    /// A function to get a delegate addressed by the enum ID
    /// </summary>
    /// <param name="typ">the typ of delegate</param>
    /// <returns>the delegate addressed by the token</returns>
    public delegate Delegate EVRENO_getDelegate(EVRENO_CallbackTypes typ);

    /// <summary>
    /// A struct to exchange the need neccessary data as a 'multi array'
    /// </summary>
    public struct TestDataSet
    {
        /// <summary>
        /// Being a struct, an element read out of a TestDataSet array is a copy; a change is kept
        /// only when written back through the array index.
        /// </summary>
        public int Aufgaben;
        public int Teilnehmer;
        /// <summary>
        /// Versuch is a byte and holds only 0 to 255; an unchecked cast from a larger int wraps,
        /// e.g. 256 becomes 0.
        /// </summary>
        public byte Versuch;
        public double Punkte;
    }

    /// <summary>
    /// Tokens to address the callback delegates of the engine
    /// </summary>
    public enum EVRENO_CallbackTypes : short
    {
        /// <summary>
        /// Enum values are compiled into callers as constants, so renumbering an entry breaks
        /// plugins built against the old numbers; add new tokens at the end. The Delegate handed
        /// back for a token has to be cast to a concrete delegate type before it can be called
        /// without DynamicInvoke.
        /// </summary>
        ptgetTeilnehmerById = 0,
        ptgetTaskTypes = 1,
        ptaddNewTaskType = 2,
        ptgetTaskById = 3,
        ptgetTasks = 4,
        ptnewTask = 5,
        ptgetKompById = 6,
        ptgetKompByName = 7,
        ptgetKomps = 8,
        ptcanExecuteCmd = 9,
        ptExecuteCmd = 10,
        ptgetDataCore = 11,
        ptsetDataCore = 12,
        ptappendDataCore = 13,
        ptInvokeResult = 14,
        /// <summary>
        /// A false return from EVRENO_InvokeResult may lead the system to call reinvoke.
        /// </summary>
        ptReinvokeResult = 15,
        ptsetVar = 16,
        ptgetVar = 17,
        ptexistsVar = 18,
        ptUpdateUI = 19,
        ptStatusCommunicator = 20,
        ptFileDialog = 21,
        ptGetFilters = 22,
        ptShowMessage = 23
    }

    /// <summary>
    /// Enum definition for what a file dialog should be able to do
    /// </summary>
    [Flags]
    public enum EVRENO_DialogTyp : int
    {
        /// <summary>
        /// There is no member for 0, yet 0 is what default(EVRENO_DialogTyp) gives. Bits combine,
        /// e.g. FileOpen | MultiSelect gives 5.
        /// </summary>
        FileOpen = 1,
        FileSave = 2,
        MultiSelect = 4
    }

    /// <summary>
    /// Enum definition for the UI elements to be updated
    /// </summary>
    [Flags]
    public enum EVRENO_UpdateUIVis : int
    {
        /// <summary>
        /// Bits combine to refresh several areas in one call, e.g. Aufgaben | Tests gives 12; all
        /// six together give 63.
        /// </summary>
        teilnehmer = 1,
        AufgabenTypen = 2,
        Aufgaben = 4,
        Tests = 8,
        Kriterien = 16,
        Berichte = 32
    }

    /// <summary>
    /// Enum definition for the messagebox buttons
    /// </summary>
    public enum EVRENO_MessageBoxButton
    {
        /// <summary>
        /// Numbers equal those of WPF's System.Windows.MessageBoxButton, so an int cast maps one
        /// onto the other; 2 is unused there as well.
        /// </summary>
        OK = 0,
        OKCancel = 1,
        YesNoCancel = 3,
        YesNo = 4
    }

    /// <summary>
    /// Enum definition for the messagebox button the user has clicked
    /// </summary>
    public enum EVRENO_MessageBoxResult
    {
        /// <summary>
        /// The gap from 3 to 5 keeps these numbers equal to WPF's MessageBoxResult; None is also
        /// the default value.
        /// </summary>
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }

    /// <summary>
    /// Enum definition for the messagebox icons
    /// </summary>
    public enum EVRENO_MessageBoxImage
    {
        /// <summary>
        /// Several names share one value (Hand, Stop and Error are all 16), so ToString() returns
        /// only one of them, and a switch may list only one name per value or it does not compile.
        /// </summary>
        None = 0,
        Hand = 16,
        Stop = 16,
        Error = 16,
        Question = 32,
        Exclamation = 48,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }

    /// <summary>
    /// A pointer to the 'staticFunction'-function
    /// </summary>
    /// <param name="ClassName">The name of the class the handler will work for</param>
    /// <param name="e">The handler function</param>
    public delegate void RegisterEvent(string ClassName, EVRENO_EventHandler e);

    /// <summary>
    /// Handler for events like the local menu items
    /// </summary>
    /// <param name="sender">caller</param>
    /// <param name="MenuItemName">The name of the item the user has clicked</param>
    public delegate void EVRENO_EventHandler(object sender, string MenuItemName);
}
