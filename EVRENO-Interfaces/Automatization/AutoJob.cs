using System;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

using EVRENO.Contracts;

namespace VelvoBex.Automatization.Contracts
{
	/// <summary>
	/// Administriert die verschiedenen Aufgabenarten
	/// </summary>
	public abstract class AutoJob
	{
		/// <summary>
		/// Identifies the job type; a job stays tied to this value.
		/// </summary>
		public abstract Guid getIdentifier();

		protected abstract AutoWizzType getWizzType();
		public AutoWizzType WizzType => getWizzType();

		/// <summary>
		/// Liefert die Assistentenseiten (Zum Öffnen der Aufgabeneinstellungen)
		/// </summary>
		public abstract Forms.UserControl getFormsWizard();
		public abstract UserControl getXamlWizzard();


		public EventHandler<EventArgs> NameHasChanged;
		protected abstract string GetName();
		public string Name => GetName();

		protected void Raise_NameHasChanged()
		{
			// Subscribers get this job as sender.
			NameHasChanged?.Invoke(this, new EventArgs());
		}

		public abstract bool needSTAThread();

		public abstract void RunJob();

		public abstract bool isRunning();

		public abstract bool isDone();

		/// <summary>
		/// Liefert true, wenn der Job tatsächlich abgebrochen wurde
		/// </summary>
		public abstract bool doCancel();

		protected EVRENO_EventHandler _addLog;

		public void AddAddLogDelegate(EVRENO_EventHandler addLog)
		{
			// Replaces any delegate set before, so only one log target receives messages.
			_addLog = addLog;
		}

		/// <summary>
		/// Fügt ein Message hinzu, das im oberen Kontext in der Liste ausgegeben wird.
		/// </summary>
		protected void AddLog(string s)
		{
			// Does nothing while no log delegate has been set.
			_addLog?.Invoke(this, s);
		}

		/// <summary>
		/// Schreibt einen AutoJob in einen Buffer zur Speicherung.
		/// </summary>
		public abstract byte[] WriteToBuffer();
	}
}
