// Stand-in for Moserware.Skills (Jeff Moser's TrueSkill library), which no package registry serves.
// Own code, written from what BasicFeatures' Matching calls: players, ratings, game settings and the
// TrueSkill update (Herbrich, Minka, Graepel) for two players and for ranked teams.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Moserware.Skills
{
    public class Player
    {
        public Player(object id) { Id = id; }
        public object Id { get; private set; }
        public override string ToString() { return Id == null ? "" : Id.ToString(); }
    }

    public class Rating
    {
        public Rating(double mean, double standardDeviation)
        {
            Mean = mean;
            StandardDeviation = standardDeviation;
        }
        public double Mean { get; private set; }
        public double StandardDeviation { get; private set; }
        public override string ToString() { return "μ=" + Mean + ", σ=" + StandardDeviation; }
    }

    public class GameInfo
    {
        public GameInfo(double initialMean, double initialStandardDeviation, double beta, double dynamicsFactor, double drawProbability)
        {
            InitialMean = initialMean;
            InitialStandardDeviation = initialStandardDeviation;
            Beta = beta;
            DynamicsFactor = dynamicsFactor;
            DrawProbability = drawProbability;
        }

        public double InitialMean { get; private set; }
        public double InitialStandardDeviation { get; private set; }
        public double Beta { get; private set; }
        public double DynamicsFactor { get; private set; }
        public double DrawProbability { get; private set; }

        public static GameInfo DefaultGameInfo
        {
            get { return new GameInfo(25.0, 25.0 / 3, 25.0 / 6, 25.0 / 300, 0.10); }
        }
    }
}

namespace Moserware.Skills.TrueSkill
{
    /// <summary>
    /// TrueSkill for any number of ranked teams: expectation propagation over the chain of team performance differences.
    /// A lower rank is better; equal ranks are a draw.
    /// </summary>
    public class FactorGraphTrueSkillCalculator
    {
        public IDictionary<Player, Rating> CalculateNewRatings(GameInfo gameInfo, IEnumerable<IDictionary<Player, Rating>> teams, params int[] teamRanks)
        {
            var order = teams.Select((t, i) => new { Team = t, Rank = teamRanks[i] }).OrderBy(x => x.Rank).ToArray();
            int n = order.Length;
            if (n < 2) throw new ArgumentException("At least two teams are needed.");
            double tau2 = gameInfo.DynamicsFactor * gameInfo.DynamicsFactor, beta2 = gameInfo.Beta * gameInfo.Beta;

            // Performance of each team before the game (a sum of its players' performances)
            double[] mean = order.Select(x => x.Team.Values.Sum(r => r.Mean)).ToArray();
            double[] variance = order.Select(x => x.Team.Values.Sum(r => r.StandardDeviation * r.StandardDeviation + tau2 + beta2)).ToArray();

            // Messages from each difference factor k (teams k and k+1) to both teams, as precision and precision * mean
            double[] upPi = new double[n - 1], upTau = new double[n - 1], downPi = new double[n - 1], downTau = new double[n - 1];
            for (int iteration = 0; iteration < 100; iteration++)
            {
                double change = 0;
                for (int step = 0; step < 2 * (n - 1); step++)
                {
                    int k = step < n - 1 ? step : 2 * (n - 1) - step - 1;
                    // cavities of both teams without this factor's messages
                    double pi0 = Precision(variance[k], upPi, downPi, k) - upPi[k], tau0 = Tau(mean[k], variance[k], upTau, downTau, k) - upTau[k];
                    double pi1 = Precision(variance[k + 1], upPi, downPi, k + 1) - downPi[k], tau1 = Tau(mean[k + 1], variance[k + 1], upTau, downTau, k + 1) - downTau[k];
                    double m0 = tau0 / pi0, v0 = 1 / pi0, m1 = tau1 / pi1, v1 = 1 / pi1;

                    double dMean = m0 - m1, dVar = v0 + v1, dSd = Math.Sqrt(dVar);
                    int players = order[k].Team.Count + order[k + 1].Team.Count;
                    double epsilon = Gaussian.InverseCdf((gameInfo.DrawProbability + 1) / 2) * Math.Sqrt(players) * gameInfo.Beta / dSd;
                    double t = dMean / dSd, v, w;
                    if (order[k].Rank == order[k + 1].Rank)
                        Gaussian.Draw(t, epsilon, out v, out w);
                    else
                        Gaussian.Win(t, epsilon, out v, out w);

                    // moment-matched difference, then the message it sends to the difference variable
                    double newMean = dMean + dSd * v, newVar = dVar * (1 - w);
                    double msgPi = 1 / newVar - 1 / dVar, msgTau = newMean / newVar - dMean / dVar;
                    double msgVar = 1 / msgPi, msgMean = msgTau / msgPi;

                    // team k = difference + team k+1; team k+1 = team k - difference
                    double newUpPi = 1 / (msgVar + v1), newUpTau = (msgMean + m1) * newUpPi;
                    double newDownPi = 1 / (msgVar + v0), newDownTau = (m0 - msgMean) * newDownPi;
                    change = Math.Max(change, Math.Abs(newUpTau - upTau[k]) + Math.Abs(newDownTau - downTau[k]));
                    upPi[k] = newUpPi; upTau[k] = newUpTau; downPi[k] = newDownPi; downTau[k] = newDownTau;
                }
                if (change < 1e-6) break;
            }

            var result = new Dictionary<Player, Rating>();
            for (int j = 0; j < n; j++)
            {
                // what the game says about team j's performance
                double pi = (j < n - 1 ? upPi[j] : 0) + (j > 0 ? downPi[j - 1] : 0);
                double tau = (j < n - 1 ? upTau[j] : 0) + (j > 0 ? downTau[j - 1] : 0);
                double gameMean = tau / pi, gameVar = 1 / pi;
                foreach (var player in order[j].Team)
                {
                    double priorVar = player.Value.StandardDeviation * player.Value.StandardDeviation + tau2;
                    var others = order[j].Team.Where(o => o.Key != player.Key).Select(o => o.Value);
                    double skillMean = gameMean - others.Sum(o => o.Mean);
                    double skillVar = gameVar + others.Sum(o => o.StandardDeviation * o.StandardDeviation + tau2 + beta2) + beta2;
                    double postPi = 1 / priorVar + 1 / skillVar;
                    double postMean = (player.Value.Mean / priorVar + skillMean / skillVar) / postPi;
                    result[player.Key] = new Rating(postMean, Math.Sqrt(1 / postPi));
                }
            }
            return result;
        }

        private static double Precision(double variance, double[] upPi, double[] downPi, int j)
        {
            return 1 / variance + (j < upPi.Length ? upPi[j] : 0) + (j > 0 ? downPi[j - 1] : 0);
        }

        private static double Tau(double mean, double variance, double[] upTau, double[] downTau, int j)
        {
            return mean / variance + (j < upTau.Length ? upTau[j] : 0) + (j > 0 ? downTau[j - 1] : 0);
        }
    }

    /// <summary>
    /// TrueSkill for a game of two players (one player a team); the factor graph of two teams gives the closed-form update.
    /// </summary>
    public class TwoPlayerTrueSkillCalculator : FactorGraphTrueSkillCalculator
    {
        public new IDictionary<Player, Rating> CalculateNewRatings(GameInfo gameInfo, IEnumerable<IDictionary<Player, Rating>> teams, params int[] teamRanks)
        {
            if (teams.Count() != 2 || teams.Any(t => t.Count != 1))
                throw new ArgumentException("The two-player calculator takes two teams of one player each.");
            // After checking for two one-player teams, this stub runs the general iterative
            // factor-graph update of its base class, unlike Moserware.Skills, whose two-player
            // calculator applies the closed-form update directly.
            return base.CalculateNewRatings(gameInfo, teams, teamRanks);
        }
    }

    internal static class Gaussian
    {
        public static double Pdf(double x) { return Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI); }

        public static double Cdf(double x) { return 0.5 * Erfc(-x / Math.Sqrt(2)); }

        // Complementary error function (Chebyshev fit, relative error below 1.2e-7)
        private static double Erfc(double x)
        {
            double z = Math.Abs(x), t = 1 / (1 + 0.5 * z);
            double r = t * Math.Exp(-z * z - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806 +
                t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
            return x >= 0 ? r : 2 - r;
        }

        public static double InverseCdf(double p)
        {
            double lo = -40, hi = 40;
            for (int i = 0; i < 200; i++)
            {
                double mid = (lo + hi) / 2;
                if (Cdf(mid) < p) lo = mid; else hi = mid;
            }
            return (lo + hi) / 2;
        }

        public static void Win(double t, double epsilon, out double v, out double w)
        {
            double x = t - epsilon, c = Cdf(x);
            v = c < 1e-300 ? -x : Pdf(x) / c;
            w = v * (v + x);
        }

        public static void Draw(double t, double epsilon, out double v, out double w)
        {
            double a = epsilon - t, b = -epsilon - t, denominator = Cdf(a) - Cdf(b);
            v = (Pdf(b) - Pdf(a)) / denominator;
            w = v * v + (a * Pdf(a) - b * Pdf(b)) / denominator;
        }
    }
}
