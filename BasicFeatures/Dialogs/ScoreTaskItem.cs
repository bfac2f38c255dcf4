/*
 * Holds the settings for one scoring task: a name, a scoring algorithm, training and shotgun modes
 * with their counts, and up to three nullable parameters plus training variants. Each parameter is
 * stored as Double? and also exposed through a Decimal? property that converts on every get and
 * set.
 */
using System;

namespace BasicFeatures.Dialogs
{
    public class ScoreTaskItem
    {
        public enum ScoreTaskType
        {
            ELO,
            ELOk,
            ELOun,
            GlickoV1,
            GlickoV2,
            WholeHistory,
            TrueSkill,
            TrueSkillTeam,
            TrueSkill3Teams
        }

        public enum ScoreTrainingType
        {
            none,
            tasks,
            people,
            both
        }

        public enum ScoreShotgunType
        {
            none,
            full,
            random,
            balanced
        }

        public string Name { get; set; }
        public ScoreTaskType Type { get; set; }
        public ScoreTrainingType training { get; set; }
        public Int32 TrainingCount { get; set; }

        public ScoreShotgunType shotgun { get; set; }
        public Int32 ShootgunCount { get; set; }

        public Double? k1 { get; set; }
        public Double? k2 { get; set; }

        public Double? train_k1 { get; set; }
        public Double? train_k2 { get; set; }

        public Double? k3 { get; set; }
        public Double? train_k3 { get; set; }

        /// <summary>
        /// Decimal? view of k1: null maps to null both ways, so setting deck1 to 0.5m stores k1 as
        /// 0.5 and reading it returns 0.5m.
        /// </summary>
        public Decimal? deck1
        {
            // Convert.ToDecimal throws OverflowException when k1 is NaN, infinite or outside the
            // Decimal range, so such values must not be stored in k1.
            get { return k1 == null ? null : (Decimal?) Convert.ToDecimal(k1); }
            set { k1 = (Double?)value; }
        }

        /// <summary>
        /// Same Decimal? conversion as deck1, applied to k2.
        /// </summary>
        public Decimal? deck2
        {
            get { return k2 == null ? null : (Decimal?) Convert.ToDecimal(k2); }
            set { k2 = (Double?)value; }
        }

        /// <summary>
        /// Same Decimal? conversion as deck1, applied to k3.
        /// </summary>
        public Decimal? deck3
        {
            get { return k3 == null ? null : (Decimal?) Convert.ToDecimal(k3); }
            set { k3 = (Double?)value; }
        }

        /// <summary>
        /// Same conversion for train_k1; setting this changes train_k1 directly, so the two
        /// properties never disagree.
        /// </summary>
        public Decimal? dectrain_k1
        {
            get { return train_k1 == null ? null : (Decimal?) Convert.ToDecimal(train_k1); }
            set { train_k1 = (Double?)value; }
        }

        /// <summary>
        /// Same Decimal? conversion as dectrain_k1, applied to train_k2.
        /// </summary>
        public Decimal? dectrain_k2
        {
            get { return train_k2 == null ? null : (Decimal?) Convert.ToDecimal(train_k2); }
            set { train_k2 = (Double?)value; }
        }

        /// <summary>
        /// Same Decimal? conversion as dectrain_k1, applied to train_k3.
        /// </summary>
        public Decimal? dectrain_k3
        {
            get { return train_k3 == null ? null : (Decimal?) Convert.ToDecimal(train_k3); }
            set { train_k3 = (Double?)value; }
        }

        public override string ToString()
        {
            // Only a null Name gives the "-none-" text; an empty Name is returned as an empty
            // string.
            return Name ?? "-none-";
        }
    }
}
