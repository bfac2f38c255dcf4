/*
 * Computes matching scores for participants and tasks from scored test records and hands them to
 * the host as a plugin analyzer. Both AnalyzeTestTasks overloads divide each record's points by
 * the highest points seen on its task. They then give a copy of the records to one ScoreTask per
 * requested method, run doIt and then doStudentize, and lay the resulting Score and zScore values
 * into two linked result tables. ScoreTask picks a rating routine from its item's Type, may
 * resample the records, runs optional training passes and a final pass, and leaves per-entity
 * results in its Users and Tasks arrays. Localization storage is created in the constructor and
 * may be replaced later through setLocCatalog.
 */
using BasicFeatures.Dialogs;
using EVRENO.Contracts;
using LocalizeMe;
using System.ComponentModel.Composition;

using M_WholeHistory = BasicFeatures.advMatching.WholeHistory;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BasicFeatures
{
	/// <summary>
	/// Exported through MEF as a TaskAnalyzer so the host can discover it; the class also
	/// implements the host's plugin and localization contracts.
	/// </summary>
	[Export(typeof(TaskAnalyzer))]
	public class Matching : TaskAnalyzer, BasicPlugin, LocalizeInterface
	{
		/// <summary>
		/// Catalog handed in by setLocCatalog; used there to look up both this plugin's storage and
		/// the dialog's storage.
		/// </summary>
		private LocalizationStorageCataloge _cataloge;
		/// <summary>
		/// Message storage read by the menu, name and description getters; created in the
		/// constructor and replaced when setLocCatalog runs.
		/// </summary>
		private LocalizationStorage _storage;

		/// <summary>
		/// Builds a two-column table of label/value pairs. Only the first label is looked up in the
		/// localization storage, and the value of the last row is license text loaded from the
		/// project resources.
		/// </summary>
		public string[,] getAdditionalRows()
		{
			return new string[,] {
				{ _storage.GetLocalMessage("Programmer"), "Jonas Beispiel" },
				{ "Glicko V1 & V2", "Mark E. Glickman" },
				{ "Whole History", "Rémi Coulom" },
				{ "TrueSkill Rating System", "Ralf Herbrich, Tom Minka, Thore Graepel" },
				{ "Verwendete Implementation des TrueSkill Rating Systems", "Jeff Moser, Moserware" },
				{ "Lizenz zur verwendetet Implemenation von TrueSkill", Properties.Resources.TrueSkillLicense },
			};
		}

		/// <summary>
		/// Returns no extended interface, so the host gets only the members of the base contract.
		/// </summary>
		public TaskAnalyzerEx getExtendendIntf()
		{
			return null;
		}

		/// <summary>
		/// Derives an initial storage from this class so the getters already work before the host
		/// supplies a catalog.
		/// </summary>
		public Matching()
		{
			_storage = Localizer.DeriveLocStorageFromClass( this );
		}

		/// <summary>
		/// Registers default German texts under the keys Programmer, Menu, PluginDesc and
		/// PluginName; these are the keys read back by getAdditionalRows, getMenuItemString,
		/// getPluginDescription and getPluginName.
		/// </summary>
		[BeforLocalization]
        public void BeforeLocalization(LocalizationStorage stor)
        {
			stor.AddLocalMessage("Programmer", "Programmierer");
			stor.AddLocalMessage("Menu", "Berechne Matching Scores");
			stor.AddLocalMessage("PluginDesc", "Berechnet verschiedene Matching-Scores (ELO, Glicko,...) zu Kompetenzen.");
			stor.AddLocalMessage("PluginName", "MatchingAlgorithmen");
        }

        /// <summary>
        /// Runs one preset scoring method without a dialog and returns a two-level result: raw
        /// scores first, z-standardized scores in NextResult. Returns null when the method's run
        /// sets hasError. The caller's data array is scaled in place before the ScoreTask receives
        /// its own copy.
        /// </summary>
        public AnalyzerResult AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback, ScoreTaskItem task)
        {
			// Per-task maximum points, used as the divisor that maps each task's points relative
			// to its best result.
			Dictionary<int, double> MaxPunkteProAufgabe = new Dictionary<int, double>();
			for(int i = 0; i < aufgabenID.Count(); i++)
            {
				// Add throws on a duplicate key, so the IDs in aufgabenID must be distinct.
				MaxPunkteProAufgabe.Add(aufgabenID[i], data.Where(x => x.Aufgaben == aufgabenID[i]).Max(x => x.Punkte));
            }
			// Scales each record by its task's maximum: 3 points on a task whose best result is 4
			// becomes 0.75. A task whose maximum is 0 keeps its raw values, which avoids a
			// division by zero. Every record's task must appear in aufgabenID, because the indexer
			// lookup has no fallback.
			for (int i = 0; i < data.Count(); i++)
            {
				TestDataSet x = data[i];
				if (MaxPunkteProAufgabe[x.Aufgaben] != 0)
					x.Punkte /= MaxPunkteProAufgabe[x.Aufgaben];
				// The element is read, changed and stored back, so the scaled value lands in the
				// array whatever kind of type TestDataSet is.
				data[i] = x;
            }


			// Clone gives the ScoreTask its own array instance holding the already scaled records.
			ScoreTask s = new ScoreTask()
			{
				data = data.Clone() as TestDataSet[],
				item = task
			};
			// doIt must run before doStudentize, because the z-scores are computed from the Users
			// and Tasks arrays that doIt fills.
			s.doIt();
			if(s.hasError)
            {
				return null;
            }
			s.doStudentize();

            // The first result holds raw scores; the linked NextResult holds the z-scores with the
            // same row and column layout.
            AnalyzerResult r = new AnalyzerResult
            {
				Title = "Matching Scores",
				NextResult = new AnalyzerResult
                {
					Title = "z-Standards",
					DataType = "scorelist z",
                }
			};
            // nList is reused: first for the column names, then cleared and refilled with the row
            // names.
            List<string> nList = new List<string>();

			EVRENO_getTaskById getTask = callback(EVRENO_CallbackTypes.ptgetTaskById) as EVRENO_getTaskById;
			EVRENO_getTeilnehmerById resolve = callback(EVRENO_CallbackTypes.ptgetTeilnehmerById) as EVRENO_getTeilnehmerById;
			// Exactly one column, named after the preset item.
			for (int i = 0; i < 1; i++)
				nList.Add(s.item.Name);
			r.ColumNames = nList.ToArray();
			r.NextResult.ColumNames = nList.ToArray();
			// Rows are all tasks, one separator row, then all participants; with 3 tasks and 2
			// participants there are 6 rows, the separator at index 3 and the participants at 4
			// and 5.
			r.Data = new object[aufgabenID.Count() + 1 + teilnehmerID.Count(), 1];
			r.NextResult.Data = new object[aufgabenID.Count() + 1 + teilnehmerID.Count(), 1];
			r.DataType = "scorelist";

			nList.Clear();
			for (int i = 0; i < aufgabenID.Count(); i++)
			{
				// Task row names come from the host through the getTask callback; a task ID with
				// no entry in the ScoreTask's Tasks gets NaN in both tables.
				nList.Add(getTask(aufgabenID[i]).Name);
				r.Data[i, 0] = (s.Tasks.Any(k => k.ID == aufgabenID[i]) ? s.Tasks.First(k => k.ID == aufgabenID[i]).Score : Double.NaN);
				r.NextResult.Data[i, 0] = (s.Tasks.Any(k => k.ID == aufgabenID[i]) ? s.Tasks.First(k => k.ID == aufgabenID[i]).zScore : Double.NaN);
			}
			// Blank row name for the separator row, whose cells are set to empty strings just
			// below.
			nList.Add("");
			for (int i = 0; i < 1; i++)
			{
				r.Data[aufgabenID.Count(), i] = "";
				r.NextResult.Data[aufgabenID.Count(), i] = "";
			}
			for (int i = 0; i < teilnehmerID.Count(); i++)
			{
				// Participant rows are labeled with Kennung here, while the dialog overload uses
				// Name.
				nList.Add(resolve(teilnehmerID[i]).Kennung);
				r.Data[i + aufgabenID.Count() + 1, 0] = (s.Users.Any( k => k.ID == teilnehmerID[i]) ? s.Users.First( k => k.ID == teilnehmerID[i]).Score : Double.NaN);
				r.NextResult.Data[i + aufgabenID.Count() + 1, 0] = (s.Users.Any(k => k.ID == teilnehmerID[i]) ? s.Users.First(k => k.ID == teilnehmerID[i]).zScore : Double.NaN);
			}
			r.RowNames = nList.ToArray();
			r.NextResult.RowNames = nList.ToArray();
			return r;
		}

        /// <summary>
        /// Dialog-driven variant: the user picks one or more scoring methods and may request an
        /// extra Quote column. Each method becomes one column in both result tables. Returns null
        /// when the dialog yields no selection.
        /// </summary>
        public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
        {
			bool add;
			// add is set by the dialog and requests the appended Quote column.
			ScoreTaskItem[] dlg = NewMatchingScoreDlg.Show(out add);
			if (dlg == null)
				return null;

			List<ScoreTask> Sets = new List<ScoreTask>();

			Dictionary<int, double> MaxPunkteProAufgabe = new Dictionary<int, double>();
			for (int i = 0; i < aufgabenID.Count(); i++)
			{
				// DefaultIfEmpty(0) gives a task with no records a maximum of 0, which the scaling
				// loop below then leaves undivided.
				MaxPunkteProAufgabe.Add(aufgabenID[i], data.Where(x => x.Aufgaben == aufgabenID[i]).Select(x => x.Punkte).DefaultIfEmpty(0).Max());
			}
			for (int i = 0; i < data.Count(); i++)
			{
				TestDataSet x = data[i];
				if (MaxPunkteProAufgabe[x.Aufgaben] != 0)
					x.Punkte /= MaxPunkteProAufgabe[x.Aufgaben];
				data[i] = x;
			}

			// Each selected item gets its own ScoreTask with a separate copy of the scaled
			// records, so the methods do not share an input array.
			foreach (ScoreTaskItem i in dlg)
			{
				ScoreTask s = new ScoreTask()
				{
					data = data.Clone() as TestDataSet[],
					item = i
				};
				Sets.Add(s);
			}

			// The methods run one after another; a set whose run sets hasError is not studentized
			// but still keeps its column.
			foreach (ScoreTask s in Sets)
			{
				s.doIt();
				if (!s.hasError)
				{
					s.doStudentize();
				}
			}

			// The Quote set is built from the scaled records and gets a matching ScoreTaskItem, so
			// dlg and Sets stay the same length; column j of both tables pairs dlg[j] with
			// Sets[j].
			if(add)
			{
				Sets.Add(ScoreTask.GenQuoteColumn(data));
				Sets[Sets.Count() - 1].doStudentize();
				ScoreTaskItem itm = new ScoreTaskItem() { Name = "Quote" };
				dlg = dlg.Concat(new ScoreTaskItem[] {itm}).ToArray();
			}

			AnalyzerResult r = new AnalyzerResult
			{
				Title = "Matching Scores",
				NextResult = new AnalyzerResult
				{
					Title = "z-Standards",
					DataType = "scorelist z",
				}
			};
			List<string> nList = new List<string>();

			EVRENO_getTaskById getTask = callback(EVRENO_CallbackTypes.ptgetTaskById) as EVRENO_getTaskById;
			EVRENO_getTeilnehmerById resolve = callback(EVRENO_CallbackTypes.ptgetTeilnehmerById) as EVRENO_getTeilnehmerById;
			for (int i = 0; i < dlg.Count(); i++)
				nList.Add(dlg[i].Name);
			r.ColumNames = nList.ToArray();
			r.NextResult.ColumNames = nList.ToArray();
			// The column count follows Sets, which includes the Quote set when it was requested.
			r.Data = new object[aufgabenID.Count() + 1 + teilnehmerID.Count(), Sets.Count()];
			r.NextResult.Data = new object[aufgabenID.Count() + 1 + teilnehmerID.Count(), Sets.Count()];
			r.DataType = "scorelist";

			nList.Clear();
			for (int i = 0; i < aufgabenID.Count(); i++)
			{
				// Task rows: cell [i, j] is the score of task aufgabenID[i] under method j, or NaN
				// if that method produced no entry for the task.
				nList.Add(getTask(aufgabenID[i]).Name);
				for(int j = 0; j < Sets.Count(); j++)
                {
					r.Data[i, j] = (Sets[j].Tasks.Any(k => k.ID == aufgabenID[i]) ? Sets[j].Tasks.First(k => k.ID == aufgabenID[i]).Score : Double.NaN);
					r.NextResult.Data[i, j] = (Sets[j].Tasks.Any(k => k.ID == aufgabenID[i]) ? Sets[j].Tasks.First(k => k.ID == aufgabenID[i]).zScore : Double.NaN);
				}
			}
			nList.Add("");
			// Separator row between tasks and participants, one empty cell per method.
			for (int i = 0; i < Sets.Count(); i++)
            {
				r.Data[aufgabenID.Count(), i] = "";
				r.NextResult.Data[aufgabenID.Count(), i] = "";
			}
			// Participant rows start after the separator, at index aufgabenID.Count() + 1.
			for (int i = 0; i < teilnehmerID.Count(); i++)
			{
				nList.Add(resolve(teilnehmerID[i]).Name);
				for (int j = 0; j < Sets.Count(); j++)
                {
					if (Sets[j].Users.Any(k => k.ID == teilnehmerID[i]))
					{
						r.Data[i + aufgabenID.Count() + 1, j] = Sets[j].Users.First(k => k.ID == teilnehmerID[i]).Score;
						r.NextResult.Data[i + aufgabenID.Count() + 1, j] = Sets[j].Users.First(k => k.ID == teilnehmerID[i]).zScore;
					}
					else
                    {
						r.Data[i + aufgabenID.Count() + 1, j] = Double.NaN;
						r.NextResult.Data[i + aufgabenID.Count() + 1, j] = Double.NaN;
					}
				}
			}
			r.RowNames = nList.ToArray();
			r.NextResult.RowNames = nList.ToArray();
			return r;
		}

        /// <summary>
        /// Offers the analyzer only for the ptKompAuswertung analysis type.
        /// </summary>
        public EVRENO_PluginAnalyzer_Type[] UseableFor()
        {
			return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptKompAuswertung };
        }

        public string getMenuItemString()
        {
			return _storage.GetLocalMessage("Menu");
        }

        /// <summary>
        /// Lowest host interface version this plugin declares it works with.
        /// </summary>
        public int getMinIntrfaceVersion()
        {
			return 1;
        }

        public string getPluginDescription()
        {
			return _storage.GetLocalMessage("PluginDesc");
        }

        public string getPluginName()
        {
			return _storage.GetLocalMessage("PluginName");
        }

        /// <summary>
        /// Reports version 0.1.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
			maj = 0; min = 1;
        }

        /// <summary>
        /// Folder name under which this plugin's localization catalog is kept.
        /// </summary>
        public string getCatalogFolder()
        {
			return "BasicFeatures\\Matching";
		}

        /// <summary>
        /// Takes the host's catalog and switches this plugin to its own storage from it. If the
        /// catalog also holds a storage for the dialog, that storage is passed on; without one the
        /// dialog keeps its current texts.
        /// </summary>
        public void setLocCatalog(LocalizationStorageCataloge cat)
        {
			_cataloge = cat;
			_storage = _cataloge.getCataloge(GetType());

			LocalizationStorage str = _cataloge.getCataloge(typeof(NewMatchingScoreDlg));
			if (str == null)
				return;

			NewMatchingScoreDlg.SetLocalization(str);
		}

        /// <summary>
        /// Adds both the plugin's storage and the dialog's storage to the catalog the host
        /// collects, and reports success.
        /// </summary>
        public bool getLocCatalog(ref LocalizationStorageCataloge cat)
        {
			cat.AddCataloge(_storage);

			cat.AddCataloge(NewMatchingScoreDlg.GetLocalization());
			return true;
		}

        /// <summary>
        /// Result record for one participant or task. Score is the method's rating, zScore is
        /// filled by doStudentize, and Games counts processed records. temp1 and temp2 hold
        /// method-specific state; the Glicko and TrueSkill routines keep the deviation in temp1.
        /// </summary>
        internal class ScoreData
		{
			public int ID;
			public double Score;
			public double zScore;
			public double temp1, temp2;
			public int Games;
		}

		/// <summary>
		/// Runs one scoring method over its own copy of the records. Set item and data, call doIt,
		/// check hasError, then call doStudentize; Users and Tasks then hold the results.
		/// </summary>
		class ScoreTask
		{
			/// <summary>
			/// Settings for this set: method type, resampling mode and count, training mode and
			/// count, and the k and train_k parameters.
			/// </summary>
			public ScoreTaskItem item;
			public TestDataSet[] data;

			/// <summary>
			/// Result arrays filled by doIt; each rating routine replaces them rather than merging
			/// into them.
			/// </summary>
			public ScoreData[] Users;
			public ScoreData[] Tasks;

			/// <summary>
			/// Scale constant used throughout the Glicko formulas below.
			/// </summary>
			private const double _GlickoV1_q = 0.005756462732485115;

			/// <summary>
			/// Builds a set without any rating method. Each task's score is the mean of its scaled
			/// points over all records, and each participant's score is the mean of their scaled
			/// points; a participant with scaled results 1, 0.5 and 0 gets 0.5. The passed array is
			/// scaled again in place first; on records already scaled by AnalyzeTestTasks each
			/// positive maximum is already 1, so those values stay as they are.
			/// </summary>
			public static ScoreTask GenQuoteColumn(TestDataSet[] data)
            {
				ScoreTask self = new ScoreTask();

				Dictionary<int, double> MaxPunkteProAufgabe = new Dictionary<int, double>();
				int[] ids = data.Select(x => x.Aufgaben).Distinct().ToArray();
				for (int i = 0; i < ids.Count(); i++)
					MaxPunkteProAufgabe.Add(ids[i], data.Where(x => x.Aufgaben == ids[i]).Max(x => x.Punkte));
				for (int i = 0; i < data.Count(); i++)
				{
					TestDataSet a = data[i];
					if (MaxPunkteProAufgabe[a.Aufgaben] != 0)
						a.Punkte /= MaxPunkteProAufgabe[a.Aufgaben];
					data[i] = a;
				}

				self.Tasks = new ScoreData[ids.Count()];
				for(int i = 0; i < ids.Count(); i++)
                {
					self.Tasks[i] = new ScoreData();
					self.Tasks[i].ID = ids[i];
					self.Tasks[i].Score = data.Where(x => x.Aufgaben == ids[i]).Select (x => x.Punkte).Average();
                }


				ids = data.Select(x => x.Teilnehmer).Distinct().ToArray();
				self.Users = new ScoreData[ids.Count()];
				for (int i = 0; i < ids.Count(); i++)
				{
					self.Users[i] = new ScoreData();
					self.Users[i].ID = ids[i];
					self.Users[i].Score = data.Where(x => x.Teilnehmer == ids[i]).Select(x => x.Punkte).Average();
				}

				return self;
            }

			/// <summary>
			/// Optionally resamples the records into a new array of item.ShootgunCount entries;
			/// with type none the input is returned unchanged. Each call creates a new Random, so
			/// repeated runs can draw different samples and therefore produce different sequential
			/// ratings.
			/// </summary>
			private TestDataSet[] DoShotgun(TestDataSet[] data)
            {
				if (item.shotgun == ScoreTaskItem.ScoreShotgunType.none)
					return data;

				List<TestDataSet> r = new List<TestDataSet>();
				// random mode draws with replacement, so a record can appear several times while
				// another is never drawn.
				if(item.shotgun == ScoreTaskItem.ScoreShotgunType.random)
                {
					Random rnd = new Random();
					for(int i = 0; i < item.ShootgunCount; i++)
                    {
						r.Add(data[rnd.Next(0, data.Count())]);
                    }
				}
				else if(item.shotgun == ScoreTaskItem.ScoreShotgunType.full)
                {
					// full mode draws without replacement from a pool and refills the pool once it
					// is empty, so every record is used once before any repeats. With 3 records
					// and a count of 5, the first 3 draws are a shuffle and the last 2 come from a
					// fresh pool.
					Random rnd = new Random();
					List<TestDataSet> rr = data.ToList();
					for (int i = 0; i < item.ShootgunCount; i++)
					{
						if (rr.Count == 0)
							rr = data.ToList();
						int q = rnd.Next(0, rr.Count());
						r.Add(rr[q]);
						rr.RemoveAt(q);

					}
				}
				else
                {
					// Any other mode alternates: even positions draw from the without-replacement
					// pool, odd positions draw with replacement from the whole input.
					Random rnd = new Random();
					List<TestDataSet> rr = data.ToList();
					for (int i = 0; i < item.ShootgunCount; i++)
                    {
						if (i % 2 == 0)
						{
							if (rr.Count == 0)
								rr = data.ToList();
							int q = rnd.Next(0, rr.Count());
							r.Add(rr[q]);
							rr.RemoveAt(q);
						} else
							r.Add(data[rnd.Next(0, data.Count())]);
					}
				}

				TestDataSet[] re = r.ToArray();
				r.Clear();
				return re;
            }

			/// <summary>
			/// Set only by the WholeHistory branch of doIt; reset to false at the start of every
			/// run.
			/// </summary>
			public bool hasError
			{
				get;
				private set;
			}

			/// <summary>
			/// Dispatches on item.Type. Each branch first resets Users and Tasks to empty arrays,
			/// so a run starts without prior ratings and only its own training passes feed into the
			/// final pass. Only the WholeHistory branch catches exceptions and turns them into
			/// hasError.
			/// </summary>
			public void doIt()
            {
				hasError = false;
				// The ELO type writes the thresholds 0.8 and 1.1 into the item for both training
				// and final passes, then runs the same routine as ELOk, which takes its thresholds
				// from the item as set.
				if(item.Type == ScoreTaskItem.ScoreTaskType.ELO)
                {
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					item.k1 = 0.8;
					item.k2 = 1.1;
					item.train_k1 = 0.8;
					item.train_k2 = 1.1;

					DoELO(data, ref Users, ref Tasks);
                }

				if (item.Type == ScoreTaskItem.ScoreTaskType.ELOk)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoELO(data, ref Users, ref Tasks);
					return;
				}

				if (item.Type == ScoreTaskItem.ScoreTaskType.ELOun)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoELOun(data, ref Users, ref Tasks);
					return;
				}

				if (item.Type == ScoreTaskItem.ScoreTaskType.GlickoV1)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoGlickoV1(data, ref Users, ref Tasks);
					return;
				}

				if (item.Type == ScoreTaskItem.ScoreTaskType.WholeHistory)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					try
					{
						DoWholeHistory(data, ref Users, ref Tasks);
					}
					catch (Exception)
					{
						hasError = true;
					}
					return;
				}

				if (item.Type == ScoreTaskItem.ScoreTaskType.TrueSkill)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoTrueSkillHistory1V1(data, ref Users, ref Tasks);
					return;
				}

				if (item.Type == ScoreTaskItem.ScoreTaskType.TrueSkillTeam)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoTrueSkillHistory1VAll(data, ref Users, ref Tasks);
					return;
                }

				if (item.Type == ScoreTaskItem.ScoreTaskType.TrueSkill3Teams)
				{
					Users = new ScoreData[0];
					Tasks = new ScoreData[0];
					DoTrueSkillHistory1V3(data, ref Users, ref Tasks);
					return;
				}
			}

			/// <summary>
			/// Turns scores into z-scores separately for tasks and for participants, using the
			/// population standard deviation (divided by N). Scores 1, 2 and 3 have mean 2 and
			/// deviation about 0.816, so 3 maps to about 1.22. If all scores in a group are equal,
			/// the deviation is 0 and every z-score in that group is NaN.
			/// </summary>
			public void doStudentize()
            {
				double ew_t = Tasks.Average(x => x.Score);
				double ew_u = Users.Average(x => x.Score);
				double sd_t = Tasks.Sum(x => (x.Score - ew_t) * (x.Score - ew_t)) / Tasks.Count();
				double sd_u = Users.Sum(x => (x.Score - ew_u) * (x.Score - ew_u)) / Users.Count();
				sd_t = Math.Sqrt(sd_t);
				sd_u = Math.Sqrt(sd_u);
				for(int i = 0; i < Tasks.Count(); i++)
                {
					ScoreData x = Tasks[i];
					x.zScore = (sd_t != 0 ? (x.Score - ew_t) / sd_t : Double.NaN);
					Tasks[i] = x;
                }
				for (int i = 0; i < Users.Count(); i++)
				{
					ScoreData x = Users[i];
					x.zScore = (sd_u != 0 ? (x.Score - ew_u) / sd_u : Double.NaN);
					Users[i] = x;
				}
			}

			#region ELO

			/// <summary>
			/// Resamples, runs the optional training passes with the train thresholds, then one
			/// final pass with the k thresholds (defaults 0.8 and 1.1). Training leaves its ratings
			/// in the arrays, so the final pass starts from them instead of from zero. The people
			/// and tasks modes pass a copy of the other side's array, so that side's array itself
			/// is not replaced during training.
			/// </summary>
			private void DoELO(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
            {
				data = DoShotgun(data);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					double tk1 = (item.train_k1.HasValue ? item.train_k1.Value : 0.8);
					double tk2 = (item.train_k2.HasValue ? item.train_k2.Value : 1.1);
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_ELOK(data, ref User, ref Tasks, tk1, tk2);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_ELOK(data, ref User, ref tsk, tk1, tk2);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_ELOK(data, ref usr, ref Tasks, tk1, tk2);
						}
					}
				}

				double k1 = (item.k1.HasValue ? item.k1.Value : 0.8);
				double k2 = (item.k2.HasValue ? item.k2.Value : 1.1);
				_ELOK(data, ref Users, ref Tasks, k1, k2);
			}
			/// <summary>
			/// One sequential pass in which each record is a game between a participant and a task,
			/// applied immediately, so record order changes the outcome. Unknown IDs start at score
			/// 0. The expected result is the logistic of the score difference; with both at 0 it is
			/// 0.5, and a full-points record with K 1 raises the participant to 0.5 and lowers the
			/// task to -0.5.
			/// </summary>
			private void _ELOK(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double k1, double k2)
            {

				Dictionary<int, ScoreData> UserDict = User.ToDictionary(x => x.ID);
				Dictionary<int, ScoreData> TaskDict = Tasks.ToDictionary(x => x.ID);
				foreach (TestDataSet x in data)
				{
					ScoreData u;
					ScoreData t;

					if (UserDict.ContainsKey(x.Teilnehmer))
						u = UserDict[x.Teilnehmer];
					else
					{
						u = new ScoreData();
						u.ID = x.Teilnehmer;
						u.Score = 0;
						u.temp1 = 0; u.temp2 = 0;
						u.Games = 0;
					}

					if (TaskDict.ContainsKey(x.Aufgaben))
						t = TaskDict[x.Aufgaben];
					else
					{
						t = new ScoreData();
						t.ID = x.Aufgaben;
						t.Score = 0;
						t.temp1 = 0; t.temp2 = 0;
						t.Games = 0;
					}

					double zuTeil = 1 / (1 + Math.Exp(-(u.Score - t.Score)));
					double tmp_k;

					tmp_k = _ELO_getK(u.Score, k1, k2);
					u.Score = u.Score + tmp_k * (x.Punkte - zuTeil);
					u.Games++;

					tmp_k = _ELO_getK(t.Score, k1, k2);
					t.Score = t.Score + tmp_k * (zuTeil - x.Punkte);
					t.Games++;

					// Writing both entries back adds newly created ones to the dictionaries, so
					// later records for the same IDs continue from the updated scores.
					TaskDict[t.ID] = t;
					UserDict[u.ID] = u;
				}
				User = UserDict.Values.ToArray();
				Tasks = TaskDict.Values.ToArray();
			}
			/// <summary>
			/// Step K chosen by the current score: below k1 gives 1, below k2 gives 0.6, otherwise
			/// 0.4. With k1 0.8 and k2 1.1, a score of 0.9 gets 0.6, so higher-rated entities move
			/// more slowly.
			/// </summary>
			private double _ELO_getK(double score, double k1, double k2)
            {
				if (score < k1)
					return 1;
				else if (score < k2)
					return 0.6;
				else
					return 0.4;
			}

			/// <summary>
			/// Same pass structure as DoELO, but with the decaying-K routine and defaults 1 and
			/// 0.05.
			/// </summary>
			private void DoELOun(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
			{
				data = DoShotgun(data);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					double tk1 = (item.train_k1.HasValue ? item.train_k1.Value : 1);
					double tk2 = (item.train_k2.HasValue ? item.train_k2.Value : 0.05);
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_ELOun(data, ref User, ref Tasks, tk1, tk2);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_ELOun(data, ref User, ref tsk, tk1, tk2);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_ELOun(data, ref usr, ref Tasks, tk1, tk2);
						}
					}
				}

				double k1 = (item.k1.HasValue ? item.k1.Value : 1);
				double k2 = (item.k2.HasValue ? item.k2.Value : 0.05);
				_ELOun(data, ref Users, ref Tasks, k1, k2);
			}
			private void _ELOun(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double k1, double k2)
			{

				Dictionary<int, ScoreData> UserDict = User.ToDictionary(x => x.ID);
				Dictionary<int, ScoreData> TaskDict = Tasks.ToDictionary(x => x.ID);
				foreach (TestDataSet x in data)
				{
					ScoreData u;
					ScoreData t;

					if (UserDict.ContainsKey(x.Teilnehmer))
						u = UserDict[x.Teilnehmer];
					else
					{
						u = new ScoreData();
						u.ID = x.Teilnehmer;
						u.Score = 0;
						u.temp1 = 0; u.temp2 = 0;
						u.Games = 0;
					}

					if (TaskDict.ContainsKey(x.Aufgaben))
						t = TaskDict[x.Aufgaben];
					else
					{
						t = new ScoreData();
						t.ID = x.Aufgaben;
						t.Score = 0;
						t.temp1 = 0; t.temp2 = 0;
						t.Games = 0;
					}

					double zuTeil = 1 / (1 + Math.Exp(-(u.Score - t.Score)));
					double tmp_k;

					// K shrinks with the entity's count of processed records: k1 / (1 + k2 *
					// Games). With the defaults 1 and 0.05, K is 1 on the first record and 0.5
					// after 20. Games carries over whenever an entity's object is reused by a
					// later pass.
					tmp_k = k1 / (1 + k2 * u.Games);
					u.Score = u.Score + tmp_k * (x.Punkte - zuTeil);
					u.Games++;

					tmp_k = k1 / (1 + k2 * t.Games);
					t.Score = t.Score + tmp_k * (zuTeil - x.Punkte);
					t.Games++;

					TaskDict[t.ID] = t;
					UserDict[u.ID] = u;
				}
				User = UserDict.Values.ToArray();
				Tasks = TaskDict.Values.ToArray();
				UserDict.Clear();
				TaskDict.Clear();
			}
			#endregion

			#region Glicko

			/// <summary>
			/// Glicko g factor: lowers an opponent's weight as their deviation RD grows; RD 0 gives
			/// exactly 1.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private double _GlickoV1_g (double RD)
            {
				return 1 / Math.Sqrt(1 + 3.0 * _GlickoV1_q * _GlickoV1_q * RD * RD / (Math.PI * Math.PI));
            }

			/// <summary>
			/// Expected result against an opponent of rating r_j and deviation RD_j on a base-10
			/// logistic scale of 400 points; equal ratings give 0.5.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private double _GlickoV1_E(double player_r, double r_j, double RD_j)
            {
				return 1 / (1 + Math.Pow(10.0, -1.0 * _GlickoV1_g(RD_j) * (player_r - r_j) / 400.0));
			}

			private void _GlickoV1(TestDataSet[] data, ref ScoreData[] Users, ref ScoreData[] Tasks)
			{
			}

			/// <summary>
			/// Glicko d² over all games of the period, summing g² · E · (1 − E) per opponent; an
			/// empty game list makes the sum 0 and the result infinite.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private double _GlickoV1_d_sqr(double player_r, double[] rr, double[] rds)
            {
				double res = 0.0;
				for(int i = 0; i < rds.Count(); i++)
                {
					double gg = _GlickoV1_g(rds[i]);
					double gg2 = _GlickoV1_E(player_r, rr[i], rds[i]);
					res += gg * gg * gg2 * (1 - gg2);
				}

				res = 1 / (_GlickoV1_q * _GlickoV1_q * res);
				return res;
            }
			/// <summary>
			/// Grows RD for time t with per-unit growth c and caps it at 350: with c 245 and t 1,
			/// RD 100 becomes about 264.6, while a fresh RD of 350 stays at the cap.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private void _GlickoV1_RateRD(ref double RD, double t, double c)
            {
				RD = Math.Min(Math.Sqrt(RD * RD + c * c * t), 350.0);
            }
			/// <summary>
			/// New rating: old rating plus q / (1/rd² + 1/d²) times the sum of g(RD_j)·(s_j − E_j)
			/// over the period's games, where every term uses the old rating.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private double _GlickoV1_NewScore(double r, double rd, double[] ss, double[] rr, double[] rds)
            {
				double _1 = 0;
				for (int i = 0; i < ss.Count(); i++)
				{
					_1 += _GlickoV1_g(rds[i]) * (ss[i] - _GlickoV1_E(r, rr[i], rds[i]));
				}

				double _2 = r + _GlickoV1_q / (1 / (rd * rd) + 1 / _GlickoV1_d_sqr(r, rr, rds)) * _1;

				return _2;
            }
			/// <summary>
			/// New deviation: sqrt(1 / (1/rd² + 1/d²)), which can never exceed the rd passed in.
			/// </summary>
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			private double _GlickoV1_NewRD(double r, double rd, double[] ss, double[] rr, double[] rds)
			{
				double _1 = 1 / (rd * rd) + 1 / _GlickoV1_d_sqr(r, rr, rds);
				_1 = Math.Sqrt(1 / _1);
				return _1;
			}


			/// <summary>
			/// One Glicko rating period. First every record is collected as a game for both sides,
			/// using the ratings from before the period; then each entity is updated once from its
			/// collected games. New entities start at 1500 with RD 350. DoGlickoV1 passes the
			/// item's first parameter as c and its second as t. Unlike the ELO routines, the order
			/// of records does not affect the result, only which games occur.
			/// </summary>
			private void _GlickoV1(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double c, double t)
            {

				Dictionary<int, GlickoScoreData> UDict = User.Select(x => new GlickoScoreData() { data = x }).ToDictionary(x => x.data.ID);
				Dictionary<int, GlickoScoreData> TDict = Tasks.Select(x => new GlickoScoreData() { data = x }).ToDictionary(x => x.data.ID);

				foreach (TestDataSet d in data)
				{
					GlickoScoreData task;
					if (TDict.ContainsKey(d.Aufgaben))
						task = TDict[d.Aufgaben];
					else
					{
						task = new GlickoScoreData();
						task.data = new ScoreData();
						task.data.ID = d.Aufgaben;
						task.data.Score = 1500;
						task.data.temp1 = 350.0;
						task.data.temp2 = 0.0;
						task.data.Games = 0;
					}


					GlickoScoreData u;
					if (UDict.ContainsKey(d.Teilnehmer))
						u = UDict[d.Teilnehmer];
					else
					{
						u = new GlickoScoreData();
						u.data = new ScoreData();
						u.data.ID = d.Teilnehmer;
						u.data.Score = 1500;
						u.data.temp1 = 350.0;
						u.data.temp2 = 0.0;
						u.data.Games = 0;
					}

					// The participant stores the task's pre-period rating, its RD and the
					// participant's result; the task stores the mirror view with result 1 −
					// Punkte.
					u.RDs.Add(task.data.temp1);
					u.Scores.Add(task.data.Score);
					u.ss.Add(d.Punkte);

					task.RDs.Add(u.data.temp1);
					task.Scores.Add(u.data.Score);
					task.ss.Add(1 - d.Punkte);

					TDict[task.data.ID] = task;
					UDict[u.data.ID] = u;
				}

				// Tasks are updated first; the values the users collected were captured during the
				// game loop, so this order does not change the users' update.
				List<GlickoScoreData> scores = TDict.Values.ToList();
				for (int i = 0; i < scores.Count(); i++)
				{
					GlickoScoreData x = scores[i];
					// RD is inflated before the new rating and deviation are computed, so both use
					// the inflated value; the old rating is kept until both results exist, so
					// NewRD also sees it.
					_GlickoV1_RateRD(ref x.data.temp1, t, c);
					double NewRegValue = _GlickoV1_NewScore(
						x.data.Score,
						x.data.temp1,
						x.ss.ToArray(),
						x.Scores.ToArray(),
						x.RDs.ToArray()
						);
					double NewDeviation = _GlickoV1_NewRD(
						x.data.Score,
						x.data.temp1,
						x.ss.ToArray(),
						x.Scores.ToArray(),
						x.RDs.ToArray()
						);

					x.data.Score = NewRegValue;
					x.data.temp1 = NewDeviation;

					TDict[x.data.ID] = x;
				}

				scores = UDict.Values.ToList();
				for (int i = 0; i < scores.Count(); i++)
				{
					GlickoScoreData x = scores[i];
					_GlickoV1_RateRD(ref x.data.temp1, t, c);
					double NewRegValue = _GlickoV1_NewScore(
						x.data.Score,
						x.data.temp1,
						x.ss.ToArray(),
						x.Scores.ToArray(),
						x.RDs.ToArray()
						);
					double NewDeviation = _GlickoV1_NewRD(
						x.data.Score,
						x.data.temp1,
						x.ss.ToArray(),
						x.Scores.ToArray(),
						x.RDs.ToArray()
						);

					x.data.Score = NewRegValue;
					x.data.temp1 = NewDeviation;

					UDict[x.data.ID] = x;
				}

				User = UDict.Values.Select(x => x.data).ToArray();
				Tasks = TDict.Values.Select(x => x.data).ToArray();
			}

			/// <summary>
			/// Same pass structure as DoELO with the Glicko period routine; the defaults are 245
			/// for c and 1 for t. Each pass is one more rating period over the same records.
			/// </summary>
			private void DoGlickoV1(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
			{
				data = DoShotgun(data);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					double tk1 = (item.train_k1.HasValue ? item.train_k1.Value : 245);
					double tk2 = (item.train_k2.HasValue ? item.train_k2.Value : 1);
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_GlickoV1(data, ref User, ref Tasks, tk1, tk2);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_GlickoV1(data, ref User, ref tsk, tk1, tk2);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_GlickoV1(data, ref usr, ref Tasks, tk1, tk2);
						}
					}
				}

				double k1 = (item.k1.HasValue ? item.k1.Value : 245);
				double k2 = (item.k2.HasValue ? item.k2.Value : 1);
				_GlickoV1(data, ref Users, ref Tasks, k1, k2);
			}

			#endregion

			#region Whole History

			/// <summary>
			/// Feeds the records into the Whole History model as games between a task player named
			/// "auf"+ID and a participant player named "tei"+ID. It then runs the given number of
			/// iterations and reads back each player's last Gamma value. Participants with exactly
			/// one record are dropped first. An existing score from an earlier pass becomes a
			/// player's AnchorGamma when Player_By_Name sets its out flag.
			/// </summary>
			private void _WholeHistory(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double w2, double quote, int iterate)
            {
				M_WholeHistory hist = new M_WholeHistory(new Dictionary<string, object>() { { "w2", w2 } });
				int[] kritIds = data.Where(x => data.Where(y => y.Teilnehmer == x.Teilnehmer).Count()== 1).Select(x => x.Teilnehmer).ToArray();
				data = data.Where(x => !kritIds.Contains(x.Teilnehmer)).ToArray();
				int day = 0;
				foreach (var ds in data)
				{
					bool v;
					BasicFeatures.advMatching.WH_Player A = hist.Player_By_Name("auf" + ds.Aufgaben, out v);
					if (v && Tasks.Any(x => x.ID == ds.Aufgaben))
						A.AnchorGamma = Tasks.First(x => x.ID == ds.Aufgaben).Score;

					BasicFeatures.advMatching.WH_Player T = hist.Player_By_Name("tei" + ds.Teilnehmer, out v);
					if (v && User.Any(x => x.ID == ds.Teilnehmer))
						T.AnchorGamma = User.First(x => x.ID == ds.Teilnehmer).Score;

					// The game result is 'W' when the scaled points exceed quote, otherwise 'B';
					// with quote 0.5, a result of exactly 0.5 counts as 'B'.
					char outWin = 'B';
					if (ds.Punkte > quote)
						outWin = 'W';

					// The day index is taken from the participant player's day count in the model
					// at that point.
					day = T.days.Count();
					hist.create_game(A.Name, T.Name, outWin, day, null, null);
				}
				hist.Iterate(iterate);

				var result = hist.get_ordered_ratings();

				List<ScoreData> d1 = new List<ScoreData>();
				List<ScoreData> d2 = new List<ScoreData>();

				foreach (var x in result)
				{
					ScoreData tmp = new ScoreData();
					tmp.Score = x.Gamma.Last();
					// The ID is parsed from the name after its three-character prefix, so "tei17"
					// gives 17; the prefix then decides whether the entry goes to tasks or to
					// participants. This relies on the names being exactly those created above.
					day = int.Parse(x.Name.Substring(3));
					tmp.ID = day;
					if (x.Name.StartsWith("auf"))
					{
						d2.Add(tmp);
					}
					else if (x.Name.StartsWith("tei"))
					{
						d1.Add(tmp);
					}
				}

				Tasks = d2.ToArray();
				User = d1.ToArray();
			}

			/// <summary>
			/// Reads settings from the item: train_k1 is w2 (default 300), train_k2 the win
			/// threshold (default 0.5), and train_k3 the iteration count (default 2). The final
			/// pass uses k1, k2 and k3 with defaults 300, 0.5 and 1. In mode both, a single model
			/// runs TrainingCount iterations and the method returns without the final pass.
			/// </summary>
			private void DoWholeHistory(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
            {
				data = DoShotgun(data);


				double w2;
				// Convert.ToInt32 rounds a fractional setting to the nearest integer, with halves
				// going to the even neighbor, so 2.5 becomes 2.
				int iterations = (item.train_k3.HasValue ? Convert.ToInt32(item.train_k3.Value) : 2);
				double quote = (item.train_k2.HasValue ? item.train_k2.Value : 0.5);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					w2 = (item.train_k1.HasValue ? item.train_k1.Value : 300);
					
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
                    {
						_WholeHistory(data, ref User, ref Tasks, w2, quote, item.TrainingCount);
						return;
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_WholeHistory(data, ref User, ref tsk, w2, quote, iterations);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_WholeHistory(data, ref usr, ref Tasks, w2, quote, iterations);
						}
					}
				}

				w2 = (item.k1.HasValue ? item.k1.Value : 300);
				quote = (item.k2.HasValue ? item.k2.Value : 0.5);
				iterations = (item.k3.HasValue ? Convert.ToInt32(item.k3.Value) : 1);
				_WholeHistory(data, ref User, ref Tasks, w2, quote, iterations);
			}

			#endregion

			#region TrueSkill

			/// <summary>
			/// Rates each record as a two-player match between a participant and a task.
			/// Participants keep their IDs as player IDs, while tasks use −ID − 1: task 0 becomes
			/// −1 and task 5 becomes −6, which keeps them apart from participants as long as
			/// participant IDs are not negative. Starting ratings come from an earlier pass (Score
			/// as mean, temp1 as deviation) or from the given initial values.
			/// </summary>
			private void _trueSkill1V1(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double initialMean, double initialDeviation, double beta, double drawProp)
            {
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfPlayers = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Teilnehmer).Distinct().ToArray())
				{
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)i);
					Moserware.Skills.Rating r;
					if (User.Any(x => x.ID == i))
                    {
						ScoreData ss = User.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(ss.Score, ss.temp1);
                    }
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfPlayers.Add(p, r);
				}

				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfTasks = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Aufgaben).Distinct().ToArray())
				{
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)(i * -1 - 1));
					Moserware.Skills.Rating r;
					if (Tasks.Any(x => x.ID == i))
					{
						ScoreData ss = Tasks.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(ss.Score, ss.temp1);
					}
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfTasks.Add(p, r);
				}

				Moserware.Skills.TrueSkill.TwoPlayerTrueSkillCalculator calc = new Moserware.Skills.TrueSkill.TwoPlayerTrueSkillCalculator();
				// The fourth argument, the dynamics factor, is derived as initialMean / 300; an
				// initial mean of 30 gives 0.1.
				Moserware.Skills.GameInfo gameinfo = new Moserware.Skills.GameInfo(
						initialMean,
						initialDeviation,
						beta,
						initialMean / 300.0,
						drawProp
					);

				// The two one-member team dictionaries are cleared and refilled for each record.
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> teamUser = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> teamTask = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				// Records are processed in order and each updates ratings immediately, so later
				// games see the results of earlier ones.
				foreach (TestDataSet testDat in data)
				{
					teamTask.Clear();
					teamUser.Clear();

					Moserware.Skills.Player p = listOfPlayers.Keys.First(x => (int)x.Id == testDat.Teilnehmer);
					Moserware.Skills.Rating r = listOfPlayers[p];
					teamUser.Add(p, r);
					p = listOfTasks.Keys.First(x => (int)x.Id == testDat.Aufgaben * -1 - 1);
					r = listOfTasks[p];
					teamTask.Add(p, r);
					int rateA, rateB;
					// Ranks: more than half points makes the participant rank 1 and the task rank
					// 2, less than half reverses them, and exactly 0.5 is a draw with equal ranks.
					if(testDat.Punkte > 0.5)
                    {
						rateA = 1;
						rateB = 2;
                    } else if (testDat.Punkte < 0.5)
                    {
						rateA = 2;
						rateB = 1;
                    } else
                    {
						rateA = 1;
						rateB = 1;
					}
					List<KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating>> newRatings = calc.CalculateNewRatings(
						gameinfo,
						new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>[] { teamUser, teamTask },
						rateA, rateB
						).ToList();
					// Negative IDs identify tasks, as set up above.
					for(int i = 0; i < newRatings.Count; i++)
					{
						if((int) newRatings[i].Key.Id < 0)
							listOfTasks[newRatings[i].Key] = newRatings[i].Value;
						else
							listOfPlayers[newRatings[i].Key] = newRatings[i].Value;
					}
				}

				// Writes the ratings back: existing entries are updated in place, and new ones are
				// appended with Games set to their record count. Entries in the arrays without any
				// record in this data keep their old values.
				foreach (var kvp in listOfPlayers)
				{
					if (User.Any(x => x.ID == (int) kvp.Key.Id))
                    {
						int i = Array.IndexOf(User, User.First(x => x.ID == (int) kvp.Key.Id));
						User[i].Score = kvp.Value.Mean;
						User[i].temp1 = kvp.Value.StandardDeviation;
                    } else
                    {
						ScoreData sd = new ScoreData();
						sd.ID = (int)kvp.Key.Id;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Teilnehmer == sd.ID).Count();
						User = User.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
				foreach (var kvp in listOfTasks)
				{
					// −Id − 1 undoes the task key mapping, so player −6 maps back to task 5.
					if (Tasks.Any(x => x.ID == -(int)kvp.Key.Id - 1))
					{
						int i = Array.IndexOf(Tasks, Tasks.First(x => x.ID == -(int)kvp.Key.Id - 1));
						Tasks[i].Score = kvp.Value.Mean;
						Tasks[i].temp1 = kvp.Value.StandardDeviation;
					}
					else
					{
						ScoreData sd = new ScoreData();
						sd.ID = -(int)kvp.Key.Id - 1;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Aufgaben == sd.ID).Count();
						Tasks = Tasks.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
			}

			/// <summary>
			/// Settings: train_k1/k1 are the initial mean, train_k2/k2 beta, and train_k3/k3 the
			/// initial deviation, each falling back to the library's default game values; the draw
			/// probability always uses the default. Training passes use the train values, and the
			/// final pass uses the k values, starting from whatever ratings training left.
			/// </summary>
			private void DoTrueSkillHistory1V1(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
			{
				data = DoShotgun(data);

				int CountIn;
				if (item.train_k3.HasValue)
					CountIn = Convert.ToInt32(item.train_k3.Value);

				double initialMean = (item.train_k1.HasValue ? item.train_k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				double initialDeviation;
				double beta = (item.train_k2.HasValue ? item.train_k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.train_k3.HasValue ? item.train_k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_trueSkill1V1(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_trueSkill1V1(data, ref User, ref tsk, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_trueSkill1V1(data, ref usr, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
				}

				initialMean = (item.k1.HasValue ? item.k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				beta = (item.k2.HasValue ? item.k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.k3.HasValue ? item.k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				_trueSkill1V1(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
			}

			/// <summary>
			/// For each participant, builds a free-for-all match. The participant forms one team,
			/// scored by their mean points over all records, and each task they attempted forms its
			/// own team, scored by 1 minus their mean points on that task. Teams are ranked by
			/// score, and the factor-graph calculator updates all of them at once.
			/// </summary>
			private void _trueSkill1VAll(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double initialMean, double initialDeviation, double beta, double drawProp)
            {
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfPlayers = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Teilnehmer).Distinct().ToArray())
                {
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)i);
					Moserware.Skills.Rating r;
					if (User.Any(x => x.ID == i))
					{
						ScoreData s = User.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(s.Score, s.temp1);
                    }
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfPlayers.Add(p, r);
				}

				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfTasks = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Aufgaben).Distinct().ToArray())
				{
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)(i * -1 - 1));
					Moserware.Skills.Rating r;
					if (Tasks.Any(x => x.ID == i))
                    {
						ScoreData s = Tasks.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(s.Score, s.temp1);
					}
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfTasks.Add(p, r);
				}

				Moserware.Skills.TrueSkill.FactorGraphTrueSkillCalculator calc = new Moserware.Skills.TrueSkill.FactorGraphTrueSkillCalculator();
				Moserware.Skills.GameInfo gameinfo = new Moserware.Skills.GameInfo(
						initialMean,
						initialDeviation,
						beta,
						initialMean / 300.0,
						drawProp
					);

				int CountX;
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>
					teamAufgabe, teamSchueler;
				List<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>>
					listOfTeams;


				for (CountX = 0; CountX < listOfPlayers.Count; CountX++)
				{
					teamAufgabe = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
					teamSchueler = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
					listOfTeams = new List<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>>();
					
					// ScoreBoard is keyed by the team dictionaries themselves, which compare by
					// reference, so each team gets its own entry even when scores are equal.
					Dictionary<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>, double> ScoreBoard = 
						new Dictionary<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>, double>();

					Moserware.Skills.Player PlayerSchueler = listOfPlayers.Keys.ElementAt(CountX);
					KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating> kvp = new KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating>(PlayerSchueler, listOfPlayers[PlayerSchueler]);
					int PlayerID = (int)PlayerSchueler.Id;
					teamSchueler.Add(kvp.Key, kvp.Value);
					listOfTeams.Add(teamSchueler);

					// Mean over this participant's records; at least one exists because the
					// participant was taken from the data.
					double quote = data.Where(x => x.Teilnehmer == PlayerID).Select(x => x.Punkte).Average();
					ScoreBoard.Add(teamSchueler, quote);

					foreach (var kvp2 in listOfTasks)
					{
						PlayerSchueler = kvp2.Key;
						double[] tempArr = data.Where(x => x.Teilnehmer == PlayerID && x.Aufgaben == (int)PlayerSchueler.Id * -1 - 1).Select(x => x.Punkte).ToArray();
						// Tasks this participant never attempted are left out of the match.
						if (tempArr.Count() == 0)
							continue;
						quote = tempArr.Average();
						quote = 1 - quote;
						teamAufgabe = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
						teamAufgabe.Add(kvp2.Key, kvp2.Value);
						listOfTeams.Add(teamAufgabe);
						ScoreBoard.Add(teamAufgabe, quote);
					}

					// A team's rank is the index of its score in the descending list, so ranks
					// start at 0 and equal scores share the lowest index. A participant score of
					// 0.6 and task scores of 0.2 and 0.7 give ranks 1, 2 and 0.
					List<double> tempListe = ScoreBoard.Select(x => x.Value).OrderByDescending(x => x).Select(x => x).ToList();
					int[] rankingArr = listOfTeams.Select(x => tempListe.IndexOf(ScoreBoard[x])).ToArray();

					// The calculator is called only when at least two teams exist.
					if(listOfTeams.Count() >= 2)
                    {
						List<KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating>> newRatings = calc.CalculateNewRatings(
							gameinfo,
							listOfTeams,
							rankingArr
							).ToList();
						for (int i = 0; i < newRatings.Count; i++)
						{
							if ((int) newRatings[i].Key.Id < 0)
								listOfTasks[newRatings[i].Key] = newRatings[i].Value;
							else
								listOfPlayers[newRatings[i].Key] = newRatings[i].Value;
						}
					}
				}

				foreach (var kvp in listOfPlayers)
				{
					if (User.Any(x => x.ID == (int)kvp.Key.Id))
					{
						int i = Array.IndexOf(User, User.First(x => x.ID == (int)kvp.Key.Id));
						User[i].Score = kvp.Value.Mean;
						User[i].temp1 = kvp.Value.StandardDeviation;
					}
					else
					{
						ScoreData sd = new ScoreData();
						sd.ID = (int)kvp.Key.Id;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Teilnehmer == sd.ID).Count();
						User = User.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
				foreach (var kvp in listOfTasks)
				{
					if (Tasks.Any(x => x.ID == -(int)kvp.Key.Id - 1))
					{
						int i = Array.IndexOf(Tasks, Tasks.First(x => x.ID == -(int)kvp.Key.Id - 1));
						Tasks[i].Score = kvp.Value.Mean;
						Tasks[i].temp1 = kvp.Value.StandardDeviation;
					}
					else
					{
						ScoreData sd = new ScoreData();
						sd.ID = -(int)kvp.Key.Id - 1;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Aufgaben == sd.ID).Count();
						Tasks = Tasks.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
			}

			/// <summary>
			/// Same settings and pass structure as DoTrueSkillHistory1V1, using the free-for-all
			/// routine.
			/// </summary>
			private void DoTrueSkillHistory1VAll(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
			{
				data = DoShotgun(data);

				int CountIn;
				if (item.train_k3.HasValue)
					CountIn = Convert.ToInt32(item.train_k3.Value);

				double initialMean = (item.train_k1.HasValue ? item.train_k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				double initialDeviation;
				double beta = (item.train_k2.HasValue ? item.train_k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.train_k3.HasValue ? item.train_k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_trueSkill1VAll(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_trueSkill1VAll(data, ref User, ref tsk, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_trueSkill1VAll(data, ref usr, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
				}

				initialMean = (item.k1.HasValue ? item.k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				beta = (item.k2.HasValue ? item.k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.k3.HasValue ? item.k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				_trueSkill1VAll(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
			}

			/// <summary>
			/// For each participant, sorts the tasks they attempted at least twice into teams by
			/// comparing 1 minus their mean on the task with their overall mean, using a band of
			/// 0.15. Tasks above the band go to a team ranked first, tasks below it go to a team
			/// ranked last, and tasks within it join the participant's own team. With an overall
			/// mean of 0.6, a task mean of 0.2 gives 0.8, which is above 0.75, so that task joins
			/// the first team.
			/// </summary>
			private void _trueSkill1V3(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks, double initialMean, double initialDeviation, double beta, double drawProp)
			{
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfPlayers = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Teilnehmer).Distinct().ToArray())
				{
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)i);
					Moserware.Skills.Rating r;
					if (User.Any(x => x.ID == i))
					{
						ScoreData s = User.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(s.Score, s.temp1);
					}
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfPlayers.Add(p, r);
				}

				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating> listOfTasks = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
				foreach (int i in data.Select(x => x.Aufgaben).Distinct().ToArray())
				{
					Moserware.Skills.Player p = new Moserware.Skills.Player((object)(i * -1 - 1));
					Moserware.Skills.Rating r;
					if (Tasks.Any(x => x.ID == i))
					{
						ScoreData s = Tasks.First(x => x.ID == i);
						r = new Moserware.Skills.Rating(s.Score, s.temp1);
					}
					else
						r = new Moserware.Skills.Rating(initialMean, initialDeviation);
					listOfTasks.Add(p, r);
				}

				Moserware.Skills.TrueSkill.FactorGraphTrueSkillCalculator calc = new Moserware.Skills.TrueSkill.FactorGraphTrueSkillCalculator();
				Moserware.Skills.GameInfo gameinfo = new Moserware.Skills.GameInfo(
						initialMean,
						initialDeviation,
						beta,
						initialMean / 300.0,
						drawProp
					);

				int CountX;
				Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>
					teamTeilnehmerMehr, teamAufgabe, teamSchueler;
				List<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>>
					listOfTeams;
				int[] rankingArr;


				for (CountX = 0; CountX < listOfPlayers.Count; CountX++)
				{
					teamAufgabe = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
					teamTeilnehmerMehr = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
					teamSchueler = new Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>();
					listOfTeams = new List<Dictionary<Moserware.Skills.Player, Moserware.Skills.Rating>>();

					Moserware.Skills.Player PlayerSchueler = listOfPlayers.Keys.ElementAt(CountX);
					KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating> kvp = new KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating>(PlayerSchueler, listOfPlayers[PlayerSchueler]);
					int PlayerID = (int)PlayerSchueler.Id;
					teamSchueler.Add(kvp.Key, kvp.Value);

					double quote = data.Where(x => x.Teilnehmer == PlayerID).Select(x => x.Punkte).Average();

					foreach (var kvp2 in listOfTasks)
					{
						PlayerSchueler = kvp2.Key;
						double[] tempArr = data.Where(x => x.Teilnehmer == PlayerID && x.Aufgaben == (int)PlayerSchueler.Id * -1 - 1).Select(x => x.Punkte).ToArray();
						// Tasks this participant attempted fewer than twice are left out.
						if (tempArr.Count() < 2)
							continue;
						double taskQuote = tempArr.Average();
						taskQuote = 1 - taskQuote;
						if (taskQuote - 0.15 > quote)
							teamAufgabe.Add(kvp2.Key, kvp2.Value);
						else if (taskQuote + 0.15 < quote)
							teamTeilnehmerMehr.Add(kvp2.Key, kvp2.Value);
						else
							teamSchueler.Add(kvp2.Key, kvp2.Value);
					}

					// Without a task team on either outer side there is nothing to rank against,
					// so the participant is skipped.
					if (teamAufgabe.Count() == 0 && teamTeilnehmerMehr.Count() == 0 && teamSchueler.Count() < 3)
						continue;
					if (teamAufgabe.Count() == 0 && teamTeilnehmerMehr.Count() == 0)
						continue;

					// Team order follows rank: the stronger task team first, the participant's
					// team in the middle, the weaker task team last. With only one outer team, the
					// two teams present get ranks 1 and 2.
					if(teamAufgabe.Count() > 0 && teamTeilnehmerMehr.Count() == 0)
                    {
						listOfTeams.Add(teamAufgabe);
						listOfTeams.Add(teamSchueler);
						rankingArr = new int[] { 1, 2 };
					} else if(teamAufgabe.Count() == 0 && teamTeilnehmerMehr.Count() > 0)
                    {
						listOfTeams.Add(teamSchueler);
						listOfTeams.Add(teamTeilnehmerMehr);
						rankingArr = new int[] { 1, 2 };
                    } else
                    {
						listOfTeams.Add(teamAufgabe);
						listOfTeams.Add(teamSchueler);
						listOfTeams.Add(teamTeilnehmerMehr);
						rankingArr = new int[] { 1, 2, 3 };
					}

					List<KeyValuePair<Moserware.Skills.Player, Moserware.Skills.Rating>> newRatings = calc.CalculateNewRatings(
						gameinfo,
						listOfTeams,
						rankingArr
						).ToList();
					for (int i = 0; i < newRatings.Count; i++)
					{
						if ((int) newRatings[i].Key.Id < 0)
							listOfTasks[newRatings[i].Key] = newRatings[i].Value;
						else
							listOfPlayers[newRatings[i].Key] = newRatings[i].Value;
					}
				}

				foreach (var kvp in listOfPlayers)
				{
					if (User.Any(x => x.ID == (int)kvp.Key.Id))
					{
						int i = Array.IndexOf(User, User.First(x => x.ID == (int)kvp.Key.Id));
						User[i].Score = kvp.Value.Mean;
						User[i].temp1 = kvp.Value.StandardDeviation;
					}
					else
					{
						ScoreData sd = new ScoreData();
						sd.ID = (int)kvp.Key.Id;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Teilnehmer == sd.ID).Count();
						User = User.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
				foreach (var kvp in listOfTasks)
				{
					if (Tasks.Any(x => x.ID == -(int)kvp.Key.Id - 1))
					{
						int i = Array.IndexOf(Tasks, Tasks.First(x => x.ID == -(int)kvp.Key.Id - 1));
						Tasks[i].Score = kvp.Value.Mean;
						Tasks[i].temp1 = kvp.Value.StandardDeviation;
					}
					else
					{
						ScoreData sd = new ScoreData();
						sd.ID = -(int)kvp.Key.Id - 1;
						sd.Score = kvp.Value.Mean;
						sd.temp1 = kvp.Value.StandardDeviation;
						sd.Games = data.Where(x => x.Aufgaben == sd.ID).Count();
						Tasks = Tasks.Concat(new ScoreData[] { sd }).ToArray();
					}
				}
			}

			/// <summary>
			/// Same settings and pass structure as DoTrueSkillHistory1V1, using the three-team
			/// routine.
			/// </summary>
			private void DoTrueSkillHistory1V3(TestDataSet[] data, ref ScoreData[] User, ref ScoreData[] Tasks)
			{
				data = DoShotgun(data);

				int CountIn;
				if (item.train_k3.HasValue)
					CountIn = Convert.ToInt32(item.train_k3.Value);

				double initialMean = (item.train_k1.HasValue ? item.train_k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				double initialDeviation;
				double beta = (item.train_k2.HasValue ? item.train_k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.train_k3.HasValue ? item.train_k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				if (item.training != ScoreTaskItem.ScoreTrainingType.none)
				{
					if (item.training == ScoreTaskItem.ScoreTrainingType.both)
					{
						for (int i = 0; i < item.TrainingCount; i++)
							_trueSkill1V3(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.people)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] tsk = Tasks.ToArray();
							_trueSkill1V3(data, ref User, ref tsk, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
					else if (item.training == ScoreTaskItem.ScoreTrainingType.tasks)
					{
						for (int i = 0; i < item.TrainingCount; i++)
						{
							ScoreData[] usr = Users.ToArray();
							_trueSkill1V3(data, ref usr, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
						}
					}
				}

				initialMean = (item.k1.HasValue ? item.k1.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialMean);
				beta = (item.k2.HasValue ? item.k2.Value : Moserware.Skills.GameInfo.DefaultGameInfo.Beta);

				initialDeviation = (item.k3.HasValue ? item.k3.Value : Moserware.Skills.GameInfo.DefaultGameInfo.InitialStandardDeviation);

				_trueSkill1V3(data, ref User, ref Tasks, initialMean, initialDeviation, beta, Moserware.Skills.GameInfo.DefaultGameInfo.DrawProbability);
			}

			#endregion

			/// <summary>
			/// Per-entity collector for one Glicko period: Scores, RDs and ss are parallel lists,
			/// where index i holds the opponent's rating, the opponent's deviation and this
			/// entity's result for the same game.
			/// </summary>
			class GlickoScoreData
			{
				public ScoreData data;
				public List<double> Scores = new List<double>();
				public List<double> RDs = new List<double>();
				public List<double> ss = new List<double>();
			}
		}
    }


}
