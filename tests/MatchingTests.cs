/*
 * Runs the matchKomp command, which rates the tasks and participants of one competency, through
 * the host's execute-command callback and compares the participant ratings. Each test rebuilds a
 * fixed project in which participants solve 4, 2 and 0 of four tasks, each in two equal attempts,
 * so rating order is known in advance. Command lines are "key:value;" pairs naming the competency,
 * the rating type and its parameters; a line naming an unknown competency yields no result.
 */
using System;
using System.Linq;
using BasicFeatures;
using BasicFeatures.Dialogs;
using EVRENO;
using EVRENO.Contracts;
using Xunit;

namespace Tests
{
    public class MatchingTests
    {
        // T1 löst alle vier Aufgaben, T2 zwei, T3 keine; je zwei Versuche
        static TestHost Host()
        {
            var p = new EVRENO_Projekt();
            for (int i = 1; i <= 4; i++) p.Aufgaben.AddNew().Name = "A" + i;
            // Tasks whose index is below a participant's entry here score 1 in both attempts, all
            // others 0.
            int[] geloest = { 4, 2, 0 };
            for (int t = 0; t < 3; t++)
            {
                var tn = p.Teilnehmer.AddNew();
                tn.Kennung = "t" + (t + 1);
                for (int a = 0; a < 4; a++)
                    for (byte v = 1; v <= 2; v++)
                        p.Data.Add(new EVRENO.EVRENO_TestData(p) { teilnehmer = tn, aufgaben = p.Aufgaben[a], Versuch = v, Punkte = a < geloest[t] ? 1 : 0 });
            }
            // The competency holds all four task IDs; command lines select it by its name "Mathe".
            var k = p.Kompetenzen.AddNew();
            k.Name = "Mathe";
            k.AufgabenIDs = p.Aufgaben.Select(a => a.ID).ToArray();
            return new TestHost(p, typeof(MatchKomp));
        }

        static AnalyzerResult Run(TestHost host, string line)
        {
            // The command's return value is cast with as, so anything other than an AnalyzerResult
            // comes back as null.
            return (host.Callback(EVRENO_CallbackTypes.ptExecuteCmd) as EVRENO_ExecuteCommand)("matchKomp", line) as AnalyzerResult;
        }

        static double[] Teilnehmer(AnalyzerResult r)
        {
            // Participants are found by Kennung among the row names, reading column 0; tasks come
            // first, then an empty row, then participants.
            return new[] { "t1", "t2", "t3" }.Select(t => (double)r.Data[Array.IndexOf(r.RowNames, t), 0]).ToArray();
        }

        [Theory]
        [InlineData("elo", "0.8", "1.1")]
        [InlineData("eloK", "0.8", "1.1")]
        [InlineData("eloUN", "1", "0.05")]
        [InlineData("glickov1", "245", "1")]
        [InlineData("whole", "300", "0.5")]
        [InlineData("trueskill", "25", "4,1")]
        [InlineData("trueskillteam", "25", "4,1")]
        [InlineData("trueskill3", "25", "4,1")]
        public void ParticipantWhoSolvesMoreRatesHigher(string typ, string k1, string k2)
        {
            var r = Run(Host(), "name:Mathe;typ:" + typ + "; k1:" + k1 + "; k2:" + k2 + ";");
            Assert.NotNull(r);
            Assert.Equal(new[] { "A1", "A2", "A3", "A4", "", "t1", "t2", "t3" }, r.RowNames);
            var s = Teilnehmer(r);
            // Each type must rank strictly t1 > t2 > t3; the message lists the ratings when it
            // fails.
            Assert.True(s[0] > s[1] && s[1] > s[2], typ + ": " + string.Join(" ", s));
            Assert.Equal("z-Standards", r.NextResult.Title);
        }

        [Theory]
        [InlineData("trueskill")]
        [InlineData("trueskillteam")]
        [InlineData("trueskill3")]
        public void TrainingOnTasksOnlyLeavesTheParticipantsOut(string typ)
        {
            // nur die Aufgaben trainiert: die Teilnehmer beginnen den letzten Durchgang neu, anders als beim Training aller
            string line = "name:Mathe;typ:" + typ + "; k1:25; k2:4;train: {0};train:1;traink1: 25; traink2: 4;";
            var tasks = Teilnehmer(Run(Host(), string.Format(line, "tasks")));
            var all = Teilnehmer(Run(Host(), string.Format(line, "all")));
            // Training only the tasks must give different participant ratings than training all.
            Assert.NotEqual(all, tasks);
        }

        [Theory]
        [InlineData("trueskill")]
        [InlineData("trueskillteam")]
        [InlineData("trueskill3")]
        public void TrueSkillBetaIsTakenFromK2(string typ)
        {
            string line = "name:Mathe;typ:" + typ + "; k1:25; k2:{0};";
            // Changing only k2 from 2 to 8 must change the ratings.
            Assert.NotEqual(Teilnehmer(Run(Host(), string.Format(line, "2"))), Teilnehmer(Run(Host(), string.Format(line, "8"))));
        }

        [Fact]
        public void TaskThatNobodySolvedLeavesTheRatingsNumbers()
        {
            var host = Host();
            var p = host.Projekt;
            var a5 = p.Aufgaben.AddNew();
            a5.Name = "A5";
            foreach (var tn in p.Teilnehmer)
                p.Data.Add(new EVRENO.EVRENO_TestData(p) { teilnehmer = tn, aufgaben = a5, Versuch = 1, Punkte = 0 });
            p.Kompetenzen[0].AufgabenIDs = p.Aufgaben.Select(a => a.ID).ToArray();
            var s = Teilnehmer(Run(host, "name:Mathe;typ:elo; k1:0.8; k2:1.1;"));
            // A NaN rating would make both comparisons false, so this also checks the ratings stay
            // numbers.
            Assert.True(s[0] > s[1] && s[1] > s[2], string.Join(" ", s));
        }

        [Fact]
        public void ThreeTeamTrueSkillDrawsTasksAsHardAsTheParticipant()
        {
            // jeder löst jede Aufgabe in einem von zwei Versuchen: keine Aufgabe gewinnt oder verliert, es gibt kein Spiel
            var host = Host();
            // Everyone solves every task in attempt 1 and fails it in attempt 2.
            foreach (var d in host.Projekt.Data) d.Punkte = d.Versuch == 1 ? 1 : 0;
            // All participants keep the starting value k1 = 25.
            Assert.Equal(new double[] { 25, 25, 25 }, Teilnehmer(Run(host, "name:Mathe;typ:trueskill3; k1:25; k2:4;")));
        }

        [Fact]
        public void TasksLeftOutBySamplingAreNotANumber()
        {
            var host = Host();
            var data = host.Projekt.Kompetenzen[0].gatherKompData();
            var item = new ScoreTaskItem { Name = "elo", Type = ScoreTaskItem.ScoreTaskType.ELOk, shotgun = ScoreTaskItem.ScoreShotgunType.full, ShootgunCount = 1 };
            // Calls the analyzer directly with a sampling count of 1 instead of going through the
            // command.
            var r = new Matching().AnalyzeTestTasks(host.Projekt.Aufgaben.Select(a => a.ID).ToArray(), host.Projekt.Teilnehmer.Select(t => t.ID).ToArray(), data, host.Callback, item);
            // Exactly three of the four task rows are NaN.
            Assert.Equal(3, Enumerable.Range(0, 4).Count(i => double.IsNaN((double)r.Data[i, 0])));
        }

        [Fact]
        public void ClearedDialogFieldsLeaveTheParametersUnset()
        {
            var item = new ScoreTaskItem { k1 = 1, k2 = 1, k3 = 1, train_k1 = 1, train_k2 = 1, train_k3 = 1 };
            // Only the decimal? properties are set to null by reflection; the six parameters are
            // then read back as double? values.
            foreach (var prop in typeof(ScoreTaskItem).GetProperties().Where(pr => pr.PropertyType == typeof(decimal?)))
                prop.SetValue(item, null);
            Assert.Equal(new double?[6], new[] { item.k1, item.k2, item.k3, item.train_k1, item.train_k2, item.train_k3 });
        }

        [Fact]
        public void MalformedCommandLineIsRefused()
        {
            var cmd = Host().Commands.Single(c => c.getCommandName() == "matchKomp");
            // A full line with a training section and a comma decimal is accepted.
            Assert.True(cmd.canUseCommandLine("name:Mathe;typ:whole; k1:300; k2:0,5;train: people;train:2;traink1: 300; traink2: 0,5;"));
            // Refused in turn: unknown type, missing name, non-numeric k1, unknown training
            // target, unknown key, and text without key:value pairs.
            foreach (var line in new[] { "name:Mathe;typ:schach; k1:1", "typ:elo; k1:1", "name:Mathe;typ:elo; k1:viel", "name:Mathe;typ:elo;train: immer", "name:Mathe;typ:elo;farbe:rot", "Mathe elo" })
                Assert.False(cmd.canUseCommandLine(line), line);
            // "Physik" is not a competency of the project, so no result is returned.
            Assert.Null(Run(Host(), "name:Physik;typ:elo; k1:0.8; k2:1.1;"));
        }
    }
}
