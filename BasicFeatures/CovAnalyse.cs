/*
 * Computes four pairwise tables for a set of tasks: covariance, Pearson, Spearman and quadrant
 * correlation. AnalyzeTestTasks runs one WorkItem per table in parallel and links the four
 * AnalyzerResults through NextResult in that fixed order. Each table is built by pairing the
 * scores of two tasks by participant and attempt (combineData). The numbers come from the calc
 * methods, and Spearman and quadrant correlation work on midranks from rankData. Display texts
 * come from the LocalizationStorage in _storage, which setLocCatalog can replace.
 */
using EVRENO.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using LocalizeMe;

namespace BasicFeatures
{
  /// <summary>
  /// Exported through MEF as a TaskAnalyzer so the host can discover it.
  /// </summary>
  [Export(typeof(TaskAnalyzer))]
  public class CovAnalyse : TaskAnalyzer, BasicPlugin, LocalizeInterface
  {

    LocalizationStorage _storage;

    public CovAnalyse()
    {
      // Starts with storage derived from this class; setLocCatalog may later swap in the catalog's
      // storage.
      _storage = LocalizeMe.Localizer.DeriveLocStorageFromClass(this);
    }


    /// <summary>
    /// Registers the default German texts under the keys that the GetLocalMessage calls read.
    /// </summary>
    [LocalizeMe.BeforLocalizationAttribute]
    public void BeforeLocalizaion( LocalizeMe.LocalizationStorage stor )
    {
      stor.AddLocalMessage("programmer", "Programmierer");
      stor.AddLocalMessage("name", "Kreuztabellen");
      stor.AddLocalMessage("desc", "Berechnet diverse Kreuztabellen.");
      stor.AddLocalMessage("menu", "Kreuztabellen");
      stor.AddLocalMessage("covariance", "Kovarianz");
      stor.AddLocalMessage("QuadCorrel", "Quadrantenkorrelation");
    }


    public TaskAnalyzerEx getExtendendIntf()
    {
      return null;
    }

    /// <summary>
    /// One label/value row: the localized "programmer" label and a name.
    /// </summary>
    public string[,] getAdditionalRows()
    {
      string[,] rows = new string[,]
      {
        {_storage.GetLocalMessage("programmer"), "Max Mustermann"}
      };

      return rows;
    }

    public EVRENO_ResultData AnalyzeTestTasks(int[] aufgabenID, int[] teilnehmerID, TestDataSet[] data, EVRENO_getDelegate callback)
    {
      // The callback resolves each task ID to its task, so TaskNames is in the same order as
      // aufgabenID and as the table rows and columns.
      EVRENO_getTaskById f = callback(EVRENO_CallbackTypes.ptgetTaskById) as EVRENO_getTaskById;

      string[] TaskNames = new string[aufgabenID.Count()];
      for (int j = 0; j < TaskNames.Count(); j++)
        TaskNames[j] = f(aufgabenID[j]).Name;


      var workItems = new List<WorkItem>();


      // Each work item gets its own array copies. Array.Clone is shallow, so the TestDataSet
      // elements are still shared across the parallel jobs.
      var work = new WorkItem();
      work.aufgabenID = aufgabenID.Clone() as int[];
      work.Data = data.Clone() as TestDataSet[];
      work.workerJob = GenCovTable;
      workItems.Add(work);

      work = new WorkItem();
      work.aufgabenID = aufgabenID.Clone() as int[];
      work.Data = data.Clone() as TestDataSet[];
      work.workerJob = GenPearsTable;
      workItems.Add(work);

      work = new WorkItem();
      work.aufgabenID = aufgabenID.Clone() as int[];
      work.Data = data.Clone() as TestDataSet[];
      work.workerJob = GenSpearmanTable;
      workItems.Add(work);

      work = new WorkItem();
      work.aufgabenID = aufgabenID.Clone() as int[];
      work.Data = data.Clone() as TestDataSet[];
      work.workerJob = GenQuadKorrelTable;
      workItems.Add(work);


      // Runs the four jobs concurrently and returns only when all have finished, so every result
      // is set before it is read below.
      Parallel.ForEach(workItems, a => { a.doIt(); });

      // Chain order is covariance, Pearson, Spearman, then quadrant correlation, matching the
      // order of workItems. All four share the same TaskNames array as row and column names.
      var result = workItems[0].result;
      result.ColumNames = TaskNames;
      result.RowNames = TaskNames;

      result.NextResult = workItems[1].result;
      result.NextResult.ColumNames = TaskNames;
      result.NextResult.RowNames = TaskNames;

      result.NextResult.NextResult = workItems[2].result;
      result.NextResult.NextResult.ColumNames = TaskNames;
      result.NextResult.NextResult.RowNames = TaskNames;

      result.NextResult.NextResult.NextResult = workItems[3].result;
      result.NextResult.NextResult.NextResult.ColumNames = TaskNames;
      result.NextResult.NextResult.NextResult.RowNames = TaskNames;

      return result;
    }

    public EVRENO_PluginAnalyzer_Type[] UseableFor()
    {
        return new EVRENO_PluginAnalyzer_Type[] { EVRENO_PluginAnalyzer_Type.ptTestAuswertung, EVRENO_PluginAnalyzer_Type.ptKompAuswertung };
    }

    public string getMenuItemString()
    {
      return _storage.GetLocalMessage("menu");
    }

    public int getMinIntrfaceVersion()
    {
      return 1;
    }

    public string getPluginDescription()
    {
      return _storage.GetLocalMessage("desc");
    }

    public string getPluginName()
    {
      return _storage.GetLocalMessage("name");
    }

    public void getVersion(out int maj, out int min)
    {
      maj = 0;
      min = 1;
    }

    public string getCatalogFolder()
    {
      return "BasicFeatures\\CovAnalyse";
    }

    /// <summary>
    /// Replaces the storage with the catalog's entry for this type.
    /// </summary>
    public void setLocCatalog(LocalizationStorageCataloge cat)
    {
      _storage = cat.getCataloge(GetType());
    }

    /// <summary>
    /// Adds this plugin's storage to the shared catalog.
    /// </summary>
    public bool getLocCatalog(ref LocalizationStorageCataloge cat)
    {
      cat.AddCataloge(_storage);
      return true;
    }




    //########################################################################
    // Privat zu tuns
    //########################################################################

    class WorkItem
    {
      /// <summary>
      /// Set by doIt; stays null until the job runs.
      /// </summary>
      public AnalyzerResult result;
      public TestDataSet[] Data;
      public int[] aufgabenID;
      public WorkerJob workerJob;


      public void doIt()
      {
        result = workerJob(aufgabenID, Data);
      }
    }

    delegate AnalyzerResult WorkerJob(int[] aufgabenID, TestDataSet[] data);

    /// <summary>
    /// Kombiniert die Testdaten der Aufgaben a und b gemäß dem Versuch und dem Teilnehmer
    /// </summary>
    DataRow[] combineData(TestDataSet[] data, int a, int b)
    {
      
      List<DataRow> res = new List<DataRow>();

      // For each score row of task a, takes the first row of task b with the same participant and
      // attempt. For example, participant 1 on attempt 2 with 3 points on a and 5 on b gives the
      // pair (3, 5). Rows without a partner are dropped.
      foreach (var x in data.Where(x => x.Aufgaben == a))
      {
        if (data.Any(y => (y.Aufgaben == b) && y.Teilnehmer == x.Teilnehmer && y.Versuch == x.Versuch))
        {
          res.Add(new DataRow(x.Punkte, data.First(y => (y.Aufgaben == b) && y.Teilnehmer == x.Teilnehmer && y.Versuch == x.Versuch).Punkte));
        }
      }

      return res.ToArray();
    }

    /// <summary>
    /// Gives zero-based midranks: the count of smaller values plus half the count of other equal
    /// values. For example, 5, 7, 7, 9 give 0, 1.5, 1.5, 3, and a and b are ranked separately. Each
    /// element is compared with all others, so the cost grows with the square of the row count.
    /// </summary>
    DataRow[] rankData(DataRow[] data)
    {
      var Ausgabe = new DataRow[data.Count()];
      for (int i = 0; i < data.Count(); i++)
      {
        var dat = data[i];

        // gemittelte Ränge bei Bindungen
        Ausgabe[i] = new DataRow(data.Count(x => x.a < dat.a) + (data.Count(x => x.a == dat.a) - 1) / 2.0,
                                 data.Count(x => x.b < dat.b) + (data.Count(x => x.b == dat.b) - 1) / 2.0);
      }

      return Ausgabe;
    }

    /// <summary>
    /// Population covariance, dividing by the pair count. With no paired rows, 0/0 gives NaN.
    /// </summary>
    double calcCov(TestDataSet[] data, int a, int b)
    {
      DataRow[] d = combineData(data, a, b);

      double ew_a = d.Sum(k => k.a) / d.Count();
      double ew_b = d.Sum(k => k.b) / d.Count();

      double t = d.Sum(k => (k.a - ew_a) * (k.b - ew_b)) / d.Count();

      return t;
    }

    /// <summary>
    /// Centered cross sum over the square root of the product of both squared deviation sums. If
    /// either task has constant scores, the divisor is 0 and the result is NaN or infinite.
    /// </summary>
    double calcPearson(TestDataSet[] data, int a, int b)
    {
      DataRow[] d = combineData(data, a, b);

      double ew_a = d.Sum(k => k.a) / d.Count();
      double ew_b = d.Sum(k => k.b) / d.Count();

      double temp = d.Sum(k => (k.a - ew_a) * (k.a - ew_a));
      double temp2 = d.Sum(k => (k.b - ew_b) * (k.b - ew_b));
      double erg = d.Sum(k => (k.a - ew_a) * (k.b - ew_b)) / (Math.Sqrt(temp * temp2));

      return erg;
    }

    double calcSpearman(TestDataSet[] data, int a, int b)
    {
      DataRow[] d = combineData(data, a, b);

      // Spearman is computed as Pearson on the midranks, with the same formula as calcPearson.
      d = rankData(d);

      double ew_a = d.Sum(k => k.a) / d.Count();
      double ew_b = d.Sum(k => k.b) / d.Count();

      double temp = d.Sum(k => (k.a - ew_a) * (k.a - ew_a));
      double temp2 = d.Sum(k => (k.b - ew_b) * (k.b - ew_b));

      return d.Sum(k => (k.a - ew_a) * (k.b - ew_b)) / (Math.Sqrt(temp * temp2));
    }

    double calcQuadKorrel(TestDataSet[] data, int a, int b)
    {
      // The diagonal is fixed at 1 without touching the data.
      if (a == b)
        return 1;

      DataRow[] d = combineData(data, a, b);

      d = rankData(d);

      double med1 = 0;
      double med2 = 0;

      // Medians of the ranks. With an even count, the two middle values are averaged: ranks 0, 1,
      // 2, 3 give (1+2)/2 = 1.5.
      List<double> A = d.OrderBy(x => x.a).Select(x => x.a).ToList();
      List<double> B = d.OrderBy(x => x.b).Select(x => x.b).ToList();

      if (A.Count == 0)
        return double.NaN;
      else
        if (A.Count % 2 == 0)
        {
          med1 = A[A.Count / 2 - 1] + A[A.Count / 2];
          med1 /= 2;
        }
        else
          med1 = A[A.Count / 2];

      if (B.Count == 0)
        return double.NaN;
      else
        if (B.Count % 2 == 0)
        {
          med2 = B[B.Count / 2 - 1] + B[B.Count / 2];
          med2 /= 2;
        }
        else
          med2 = B[B.Count / 2];

      double erg = 0;

      for (int i = 0; i < d.Count(); i++)
      {
        // Adds +1 for a pair on the same side of both medians and −1 for opposite sides. A rank
        // equal to its median adds 0, so the result lies in [−1, 1].
        erg += Math.Sign(d[i].a - med1) * Math.Sign(d[i].b - med2);
      }

      erg /= d.Count();

      return erg;
    }

    AnalyzerResult GenPearsTable(int[] aufgabenId, TestDataSet[] data)
    {
      AnalyzerResult AR = new AnalyzerResult();
      AR.DataType = "crosstable";
      AR.Data = new object[aufgabenId.Count(), aufgabenId.Count()];
      AR.Title = "Pearson";

      // Only cells with j >= i are filled; the lower triangle stays null. The same holds for every
      // Gen table method.
      for (int i = 0; i < aufgabenId.Count(); i++)
        for (int j = i; j < aufgabenId.Count(); j++)
        {
          AR.Data[i, j] = calcPearson(data, aufgabenId[i], aufgabenId[j]);
        }

      return AR;
    }

    AnalyzerResult GenCovTable(int[] aufgabenId, TestDataSet[] data)
    {
      AnalyzerResult AR = new AnalyzerResult();
      AR.DataType = "crosstable";
      AR.Data = new object[aufgabenId.Count(), aufgabenId.Count()];
      AR.Title = _storage.GetLocalMessage("covariance");

      for (int i = 0; i < aufgabenId.Count(); i++)
        for (int j = i; j < aufgabenId.Count(); j++)
        {
          AR.Data[i, j] = calcCov(data, aufgabenId[i], aufgabenId[j]);
        }

      return AR;
    }

    AnalyzerResult GenSpearmanTable(int[] aufgabenId, TestDataSet[] data)
    {
      AnalyzerResult AR = new AnalyzerResult();
      AR.DataType = "crosstable";
      AR.Data = new object[aufgabenId.Count(), aufgabenId.Count()];
      AR.Title = "Spearman";

      for (int i = 0; i < aufgabenId.Count(); i++)
        for (int j = i; j < aufgabenId.Count(); j++)
        {
          AR.Data[i, j] = calcSpearman(data, aufgabenId[i], aufgabenId[j]);
        }

      return AR;
    }

    AnalyzerResult GenQuadKorrelTable(int[] aufgabenId, TestDataSet[] data)
    {
      AnalyzerResult AR = new AnalyzerResult();
      AR.DataType = "crosstable";
      AR.Data = new object[aufgabenId.Count(), aufgabenId.Count()];
      AR.Title = _storage.GetLocalMessage("QuadCorrel");

      for (int i = 0; i < aufgabenId.Count(); i++)
        for (int j = i; j < aufgabenId.Count(); j++)
        {
          AR.Data[i, j] = calcQuadKorrel(data, aufgabenId[i], aufgabenId[j]);
        }

      return AR;
    }

    /// <summary>
    /// One paired observation: a is the score or rank on the first task, b on the second.
    /// </summary>
    struct DataRow
    {
      public double a;
      public double b;

      public DataRow(double A, double B)
      {
        a = A;
        b = B;
      }
    }
  }
}
