/*
 * Shows a list of automation jobs and runs them one after another, writing each job's log lines
 * and outcome into a log list box. Exec drives the loop, and the cancel button stops it between
 * jobs and asks the current job to cancel. Each row's status icon is recomputed from its job's
 * state whenever ResetItem refreshes it.
 */
using EVRENO.Contracts;
using VelvoBex.Automatization.Contracts;
using System;
using System.ComponentModel;
using System.IO;
using System.Drawing.Imaging;
using System.Windows;
using System.Threading;
using LocalizeMe;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace VelvoBex.Automatization
{
	/// <summary>
	/// Interaktionslogik für PerformCronJobs.xaml
	/// </summary>
	public partial class PerformCronJobs : Window
	{
		private class JobVisualClass
		{
			AutoJob _job;

			public JobVisualClass(AutoJob job)
			{
				_job = job;
			}

			public bool isUpcomingRunning = false;

			public AutoJob Job
			{
				get { return _job; }
			}

			public string Name
			{
				get { return _job.Name; }
			}

			public ImageSource Status
			{
				get { return statusImage(); }
			}



			/// <summary>
			/// Converts the System.Drawing bitmap to a WPF image through a BMP in memory. The
			/// stream is rewound because Save leaves it at the end, and each read of Status builds
			/// a fresh image.
			/// </summary>
			ImageSource statusImage()
			{
				System.Drawing.Bitmap b = _statusImage();
				MemoryStream s = new MemoryStream();
				b.Save(s, ImageFormat.Bmp);
				b.Dispose();
				BitmapImage image = new BitmapImage();
				image.BeginInit();
				s.Seek(0, SeekOrigin.Begin);
				image.StreamSource = s;
				image.EndInit();
				return image;
			}

			System.Drawing.Bitmap _statusImage()
			{
				try
				{
					// A finished job takes precedence. A running job shows the play icon only
					// after Exec has reached it, and an exception from the job's state queries
					// shows the error icon.
					if (_job.isDone()) return VelvoBex.Properties.Resources.jean_victor_balin_check_300px;
					if (_job.isRunning() && isUpcomingRunning) return VelvoBex.Properties.Resources.playbutton_300px;
					return VelvoBex.Properties.Resources.Steren_Futurist_circle_300px;
				}
				catch
				{
					return VelvoBex.Properties.Resources.checkErro_300px;
				}
			}
		}

		BindingList<JobVisualClass> jobs = new BindingList<JobVisualClass>();
		bool _cancel = false;
		AutoJob _current = null;

		public PerformCronJobs(AutoJob[] job)
		{
			InitializeComponent();
			foreach (AutoJob j in job)
			{
				jobs.Add(new JobVisualClass(j));
				// The job sends its log lines here from now on; this replaces any delegate it had
				// before.
				j.AddAddLogDelegate(AddLog);
			}
			jobList.ItemsSource = jobs;
			AddLog(null, "Jobliste angelegt und vorbereitet...");
		}

		void AddLog(object sender, string text)
		{
			// sender must be null, shown as "Sys", or an AutoJob. Invoke runs synchronously on the
			// UI thread, so jobs may log from any thread.
			string t = (sender == null ? "Sys" : (sender as AutoJob).Name) + ": " + text;
			log.Dispatcher.Invoke(
				new Action(
					() =>
					{
						log.Items.Add(t);
						log.SelectedIndex = log.Items.Count - 1;
					}));
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			// Stops the loop before the next job starts; the result of doCancel is not checked.
			_cancel = true;
			AddLog(null, "Abbruch...");
			if (_current != null) _current.doCancel();
		}

		public async void Exec()
		{
			for (int i = 0; i < jobs.Count && !_cancel; i++)
			{
				jobs[i].isUpcomingRunning = true;
				jobs.ResetItem(i);
				jobList.Dispatcher.Invoke(new Action(() => {
					jobList.SelectedIndex = i;
				}));
				AddLog(null, "starte... " + jobs[i].Name );
				_current = jobs[i].Job;
				string err = null;
				// A job needing STA runs on the thread that called Exec and is then polled once a
				// second on a pool thread until isRunning turns false. Other jobs run entirely on
				// a pool thread, with exceptions caught into err.
				if (jobs[i].Job.needSTAThread())
				{
					try
					{
						jobs[i].Job.RunJob();
						// warte auf Fertigstellung.
						await Task.Run(() => {
							while (jobs[i].Job.isRunning()) Thread.Sleep(1000);
						});
					}
					catch (Exception e)
					{
						err = e.GetType().Name + ": " + e.Message;
					}
				}
				else
				{
					await Task.Run(() => {
						try
						{
							jobs[i].Job.RunJob();
						}
						catch (Exception e)
						{
							err = e.GetType().Name + ": " + e.Message;
						}
					});
				}
				if (err == null)
				{
					AddLog(jobs[i].Job, "erledigt.");
				}
				else
				{
					AddLog(jobs[i].Job, err);
				}
				jobs.ResetItem(i);
			}
		}
	}
}
