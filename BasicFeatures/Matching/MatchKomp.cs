/*
 * Implements the "matchKomp" script command, exported through MEF. It parses a key:value command
 * line, separated by semicolons, into a score definition and a competence name. It then gathers
 * that competence's test data through the callback and hands the distinct task and participant
 * IDs, with the data, to Matching. canUseCommandLine and executeCommand both go through the same
 * Parse, so they accept exactly the same lines. A rejected line, an unknown competence and empty
 * data each end with a null result. The other members return fixed plugin metadata.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;
using BasicFeatures.Dialogs;
using EVRENO;
using EVRENO.Contracts;

namespace BasicFeatures
{
    /// <summary>
    /// Skript-Befehl "matchKomp": berechnet einen Matching-Score zu einer Kompetenz.
    /// Kommandozeile: name:&lt;Kompetenz&gt;;typ:elo|eloK|eloUN|glickov1|whole|trueskill|trueskillteam|trueskill3; k1:…; k2:…[;train: all|people|tasks;train:N;traink1:…; traink2:…]
    /// </summary>
    [Export(typeof(SkriptCommand))]
    public class MatchKomp : SkriptCommand, BasicPlugin
    {
        /// <summary>
        /// Keys are lower case. Parse lowers the value before looking it up, so typ:ELO and typ:elo
        /// both match.
        /// </summary>
        private static readonly Dictionary<string, ScoreTaskItem.ScoreTaskType> Typen = new Dictionary<string, ScoreTaskItem.ScoreTaskType>()
        {
            { "elo", ScoreTaskItem.ScoreTaskType.ELO }, { "elok", ScoreTaskItem.ScoreTaskType.ELOk }, { "eloun", ScoreTaskItem.ScoreTaskType.ELOun },
            { "glickov1", ScoreTaskItem.ScoreTaskType.GlickoV1 }, { "whole", ScoreTaskItem.ScoreTaskType.WholeHistory },
            { "trueskill", ScoreTaskItem.ScoreTaskType.TrueSkill }, { "trueskillteam", ScoreTaskItem.ScoreTaskType.TrueSkillTeam },
            { "trueskill3", ScoreTaskItem.ScoreTaskType.TrueSkill3Teams }
        };

        /// <summary>
        /// "all" selects training on both people and tasks.
        /// </summary>
        private static readonly Dictionary<string, ScoreTaskItem.ScoreTrainingType> Trainings = new Dictionary<string, ScoreTaskItem.ScoreTrainingType>()
        {
            { "all", ScoreTaskItem.ScoreTrainingType.both }, { "people", ScoreTaskItem.ScoreTrainingType.people }, { "tasks", ScoreTaskItem.ScoreTrainingType.tasks }
        };

        /// <summary>
        /// Liest die Kommandozeile; null, wenn sie nicht verstanden wird.
        /// </summary>
        private static ScoreTaskItem Parse(string CommandLine, out string kompetenz)
        {
            kompetenz = null;
            // TrainingCount stays 1 unless a numeric train part is given.
            ScoreTaskItem item = new ScoreTaskItem() { TrainingCount = 1 };
            bool typ = false;
            // A null line is treated as empty, and empty parts such as the one after a trailing
            // semicolon are skipped. Example: "name:Algebra; typ:elo; k1:32;" yields three parts.
            foreach (string part in (CommandLine ?? "").Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
            {
                int c = part.IndexOf(':');
                // A part without a colon rejects the whole line.
                if (c < 0) return null;
                string key = part.Substring(0, c).Trim().ToLower(), value = part.Substring(c + 1).Trim();
                double number;
                // A comma is turned into a dot and the value is parsed invariantly, so "0,5" and
                // "0.5" both give 0.5.
                bool isNumber = double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                switch (key)
                {
                    case "name":
                        kompetenz = value;
                        break;
                    case "typ":
                        if (!Typen.ContainsKey(value.ToLower())) return null;
                        item.Type = Typen[value.ToLower()];
                        // The item is named after the type value as it was typed, for example
                        // "eloK".
                        item.Name = value;
                        typ = true;
                        break;
                    case "train":
                        // train takes either a count or a training kind. The number is cast to
                        // int, so 2.7 becomes 2.
                        if (isNumber) item.TrainingCount = (int)number;
                        else if (Trainings.ContainsKey(value.ToLower())) item.training = Trainings[value.ToLower()];
                        else return null;
                        break;
                    // Each of these keys needs a numeric value; any key not listed in this switch
                    // rejects the line.
                    case "k1": case "k2": case "k3": case "traink1": case "traink2": case "traink3":
                        if (!isNumber) return null;
                        if (key == "k1") item.k1 = number;
                        else if (key == "k2") item.k2 = number;
                        else if (key == "k3") item.k3 = number;
                        else if (key == "traink1") item.train_k1 = number;
                        else if (key == "traink2") item.train_k2 = number;
                        else item.train_k3 = number;
                        break;
                    default:
                        return null;
                }
            }
            // A line needs both a typ part and a non-empty name. When a key repeats, its later
            // value overwrites the earlier one.
            return typ && !string.IsNullOrEmpty(kompetenz) ? item : null;
        }

        public string getCommandName()
        {
            return "matchKomp";
        }

        public bool canUseCommandLine(string CommandLine)
        {
            string kompetenz;
            return Parse(CommandLine, out kompetenz) != null;
        }

        public EVRENO_ResultData executeCommand(string CommandLine, EVRENO_getDelegate callback)
        {
            string name;
            ScoreTaskItem item = Parse(CommandLine, out name);
            // A line that does not parse gives null rather than a result.
            if (item == null) return null;

            EVRENO_Kompetenz komp = (callback(EVRENO_CallbackTypes.ptgetKompByName) as EVRENO_getKompetenzByName)(name);
            if (komp == null) return null;

            TestDataSet[] data = komp.gatherKompData();
            // A competence without any data gives null.
            if (data.Length == 0) return null;
            // Every task and participant that appears in the data, each taken once.
            int[] aufgaben = data.Select(x => x.Aufgaben).Distinct().ToArray();
            int[] teilnehmer = data.Select(x => x.Teilnehmer).Distinct().ToArray();
            return new Matching().AnalyzeTestTasks(aufgaben, teilnehmer, data, callback, item);
        }

        public string getPluginName()
        {
            return "matchKomp";
        }

        public string getPluginDescription()
        {
            return "Skript-Befehl: berechnet einen Matching-Score zu einer Kompetenz.";
        }

        public string[,] getAdditionalRows()
        {
            return new string[,] { { "Programmierer", "Jonas Beispiel" } };
        }

        /// <summary>
        /// Reports version 0.1.
        /// </summary>
        public void getVersion(out int maj, out int min)
        {
            maj = 0; min = 1;
        }

        public int getMinIntrfaceVersion()
        {
            return 1;
        }
    }
}
