/*
 * Keeps players by name. Each player has a list of day ratings r on the natural scale (gamma =
 * e^r), and each game links one day of each of two players. create_game creates players and days
 * on demand. Iterate runs Newton steps over the players one after another, each step moving all of
 * one player's days at once against the opponents' current values. get_ordered_ratings reads each
 * player's last day. Games should be added before iterating; a day created later starts from a
 * neighbouring day's value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BasicFeatures.advMatching
{
    /// <summary>
    /// Whole-History Rating (Rémi Coulom, 2008): die Bewertung jedes Spielers ist eine Folge von Tageswerten,
    /// die über einen Wiener-Prozess (Varianz w2 je Zeitschritt) verbunden sind. Alle Tageswerte eines Spielers
    /// werden gemeinsam mit dem Newton-Verfahren geschätzt.
    /// </summary>
    public class WholeHistory
    {
        private readonly Dictionary<string, WH_Player> _players = new Dictionary<string, WH_Player>();
        /// <summary>
        /// Variance per time step on the natural scale.
        /// </summary>
        private readonly double _w2;

        /// <param name="config">"w2": Varianz der Bewertung je Zeitschritt in Elo²</param>
        public WholeHistory(Dictionary<string, object> config)
        {
            // Defaults to 300 Elo² when the config is null or lacks "w2". Example: 300 × (ln 10 /
            // 400)² ≈ 300 × 3.31e-5 ≈ 0.0099.
            double w2 = config != null && config.ContainsKey("w2") ? Convert.ToDouble(config["w2"]) : 300.0;
            // Elo² -> natürliche Skala (r = ln(10)/400 * Elo)
            _w2 = w2 * Math.Pow(Math.Log(10) / 400.0, 2);
        }

        public WH_Player Player_By_Name(string name, out bool created)
        {
            WH_Player p;
            // created tells whether the name was new; create_game ignores it.
            created = !_players.TryGetValue(name, out p);
            if (created)
            {
                p = new WH_Player(name, _w2);
                _players.Add(name, p);
            }
            return p;
        }

        /// <param name="winner">'B' (black) oder 'W' (white)</param>
        /// <param name="handicap">Vorteil von black auf der natürlichen Skala oder null</param>
        public void create_game(string black, string white, char winner, int time_step, double? handicap, Dictionary<string, object> extras)
        {
            bool created;
            WH_Player b = Player_By_Name(black, out created);
            WH_Player w = Player_By_Name(white, out created);
            // Any winner other than 'W' counts as a win for black, and a null handicap counts as
            // 0.
            WH_Game game = new WH_Game() { WhiteWins = winner == 'W', Handicap = handicap ?? 0.0 };
            // Both days are taken at the same time_step.
            game.Black = b.DayAt(time_step);
            game.White = w.DayAt(time_step);
            // The game is registered on both days so that each player's Newton step sees it.
            game.Black.Games.Add(game);
            game.White.Games.Add(game);
        }

        public void Iterate(int count)
        {
            // Players are updated one after another, so later players in the same pass already see
            // the new values of earlier ones.
            for (int i = 0; i < count; i++)
            {
                foreach (WH_Player p in _players.Values)
                    p.NewtonStep();
            }
        }

        /// <summary>
        /// Alle Spieler, nach ihrer letzten Bewertung absteigend geordnet.
        /// </summary>
        public WH_Player[] get_ordered_ratings()
        {
            // Players without days are left out. create_game always adds a day, so only players
            // created through Player_By_Name alone are excluded.
            return _players.Values.Where(p => p.days.Count > 0).OrderByDescending(p => p.days.Last().R).ToArray();
        }
    }

    public class WH_Player
    {
        public string Name { get; private set; }
        /// <summary>
        /// DayAt keeps this list sorted by Day, with at most one entry per Day.
        /// </summary>
        public List<WH_PlayerDay> days = new List<WH_PlayerDay>();

        /// <summary>
        /// Stärke (gamma = e^r) des virtuellen Gegners am ersten Tag, gegen den der Spieler einmal gewinnt und einmal verliert (Prior).
        /// </summary>
        public double AnchorGamma = 1.0;

        private readonly double _w2;

        internal WH_Player(string name, double w2)
        {
            Name = name;
            _w2 = w2;
        }

        /// <summary>
        /// gamma = e^r je Tag
        /// </summary>
        public double[] Gamma
        {
            get { return days.Select(d => Math.Exp(d.R)).ToArray(); }
        }

        internal WH_PlayerDay DayAt(int time)
        {
            // Finds the first day at or after time. An exact match is reused; otherwise the new
            // day is inserted at that position to keep the list sorted. Example: with days 1 and
            // 5, time 3 gives i = 1 and a new day 3 that starts at day 1's R.
            int i = days.FindIndex(d => d.Day >= time);
            if (i >= 0 && days[i].Day == time) return days[i];
            if (i < 0) i = days.Count;
            // A new day starts from the previous day's R. Before all days it starts from the first
            // day's R, and for a player without days from ln(AnchorGamma).
            double r = i > 0 ? days[i - 1].R : (days.Count > 0 ? days[0].R : Math.Log(AnchorGamma));
            WH_PlayerDay day = new WH_PlayerDay() { Day = time, R = r };
            days.Insert(i, day);
            return day;
        }

        /// <summary>
        /// Ein Newton-Schritt für alle Tageswerte des Spielers (tridiagonale Hesse-Matrix).
        /// </summary>
        internal void NewtonStep()
        {
            // Builds the gradient g and the tridiagonal Hessian of the log-likelihood over all
            // days (h holds the diagonal, off holds entry i,i+1), then solves for the Newton step.
            int n = days.Count;
            double[] g = new double[n];
            double[] h = new double[n];
            double[] off = new double[n];
            for (int i = 0; i < n; i++)
            {
                WH_PlayerDay d = days[i];
                double gamma = Math.Exp(d.R);
                foreach (WH_Game game in d.Games)
                {
                    double own = game.GammaOf(d);
                    double opp = game.OpponentGamma(d);
                    // Bradley-Terry probability that this day's side wins, with black's handicap
                    // included in its gamma.
                    double p = own / (own + opp);
                    // Each game adds the result minus the win probability to the gradient and
                    // -p(1-p) to the diagonal.
                    g[i] += (game.Won(d) ? 1.0 : 0.0) - p;
                    h[i] -= p * (1 - p);
                }
                // Only the first day carries the prior: one win and one loss against AnchorGamma.
                // Example: at r = 0 with AnchorGamma 1, p = 0.5, so g gains 0 and h loses 0.5.
                if (i == 0)
                {
                    double p = gamma / (gamma + AnchorGamma);
                    g[i] += 1.0 - 2 * p;
                    h[i] -= 2 * p * (1 - p);
                }
                if (i < n - 1)
                {
                    // The link between neighbouring days has variance equal to the day gap times
                    // w2. Days are unique, so the gap is at least 1. Example: days 2 and 5 with w2
                    // 0.01 give sigma2 = 0.03.
                    double sigma2 = Math.Abs(days[i + 1].Day - d.Day) * _w2;
                    double diff = (days[i + 1].R - d.R) / sigma2;
                    g[i] += diff;
                    g[i + 1] -= diff;
                    h[i] -= 1 / sigma2;
                    h[i + 1] -= 1 / sigma2;
                    // The matrix is symmetric, so one off-diagonal array serves both sides; its
                    // last entry stays 0.
                    off[i] = 1 / sigma2;
                }
            }

            // H x = g (Thomas-Algorithmus), dann r -= x
            double[] c = new double[n];
            double[] x = new double[n];
            for (int i = 0; i < n; i++)
            {
                // Forward sweep: m is the pivot left after eliminating the sub-diagonal, and c and
                // x hold the scaled super-diagonal and right-hand side.
                double m = h[i] - (i > 0 ? off[i - 1] * c[i - 1] : 0);
                c[i] = off[i] / m;
                x[i] = (g[i] - (i > 0 ? off[i - 1] * x[i - 1] : 0)) / m;
            }
            // Back substitution completes x = H⁻¹g.
            for (int i = n - 2; i >= 0; i--)
                x[i] -= c[i] * x[i + 1];

            for (int i = 0; i < n; i++)
            {
                // A Newton step toward the maximum: r_new = r - H⁻¹g.
                days[i].R -= x[i];
                // A non-finite value stops with an exception naming the player. Days already
                // passed in this loop keep their updated values.
                if (double.IsNaN(days[i].R) || double.IsInfinity(days[i].R))
                    throw new ArithmeticException("Whole-History Rating: die Iteration ist instabil (" + Name + ").");
            }
        }
    }

    public class WH_PlayerDay
    {
        public int Day;
        public double R;
        /// <summary>
        /// Every game that this day takes part in.
        /// </summary>
        internal List<WH_Game> Games = new List<WH_Game>();
    }

    internal class WH_Game
    {
        public WH_PlayerDay Black, White;
        public bool WhiteWins;
        public double Handicap;

        public double GammaOf(WH_PlayerDay d)
        {
            // Black's handicap is added to its r, which raises black's gamma for both sides of the
            // game.
            return d == Black ? Math.Exp(Black.R + Handicap) : Math.Exp(White.R);
        }

        public double OpponentGamma(WH_PlayerDay d)
        {
            // Days are compared by reference, and any day that is not Black is treated as White.
            return GammaOf(d == Black ? White : Black);
        }

        public bool Won(WH_PlayerDay d)
        {
            // True when d is White and white won, or d is Black and black won.
            return (d == White) == WhiteWins;
        }
    }
}
