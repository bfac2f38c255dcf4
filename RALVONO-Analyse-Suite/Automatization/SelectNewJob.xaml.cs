/*
 * A dialog for picking a job type from the given plugins and entering a title; on OK it creates
 * the job and exposes it through Job.
 */
using EVRENO.Contracts;
using VelvoBex.Automatization.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelvoBex.Automatization
{
	/// <summary>
	/// Interaktionslogik für SelectNewJob.xaml
	/// </summary>
	public partial class SelectNewJob : Window
	{
		private AutoPlugin[] _plugins;
		private EVRENO_getDelegate _callback;

		public SelectNewJob(AutoPlugin[] plugins, EVRENO_getDelegate callback)
		{
			InitializeComponent();
			_plugins = plugins;
			newJobType.ItemsSource = from x in plugins select x.getJobTypeName();
			_callback = callback;
		}

		public AutoJob Job { get; private set; }


		private void OKBtnClick(object sender, RoutedEventArgs e)
		{
			if (newJobType.SelectedIndex != -1)
			{
				// Matches the combo text against the plugins' type names; if two plugins share a
				// name, the first one creates the job.
				if (_plugins.Any(x => x.getJobTypeName() == newJobType.Text))
				{
					Job = (from x in _plugins where x.getJobTypeName() == newJobType.Text select x).First().NewAutoJob(jobTitle.Text, _callback);

					this.DialogResult = true;
					Close();
				}
			}
		}

		private void CancelBtnClick(object sender, RoutedEventArgs e)
		{
			// Job stays null when the dialog is cancelled.
			this.DialogResult = false;
			Close();
		}
	}
}
