/*
 * Turns each output line of the setup script into a phase label and a percentage. Phases are
 * listed in script order with weights totalling 124; the percentage is the weight of all earlier
 * phases plus the current phase's weight times a fraction from 0 to 1. The phase index only moves
 * forward and the fraction only grows, so the figure never falls until Finish forces 100.
 */
using System;
using System.Text.RegularExpressions;

// Turns setup's plain-English text output into honest, monotonic progress.
//
// prepare-runtime.ps1 says what it is doing but never says how far along it is.
// This file is that mapping from its output lines to weighted phases.
internal sealed class Milestones
{
    /// <summary>
    /// Array order matters: it sets the weighting order and decides which banner wins, since
    /// Observe takes the furthest matching one.
    /// </summary>
    private static readonly Phase[] Phases = new[]
    {
        P(@"Installing Python\.Python", "Installing Python 3.11", 6),
        P(@"Installing Git\.Git", "Installing Git", 3),
        P(@"Installing Gyan\.FFmpeg", "Installing FFmpeg", 3),
        P(@"==> Locating a suitable Python", "Checking Python", 1),
        P(@"==> Creating main environment", "Creating the voice engine environment", 3),
        P(@"==> Installing CUDA PyTorch", "Installing PyTorch (about 2.5 GB)", 30),
        P(@"==> Installing VoxCPM2|==> Installing voice engine", "Installing the voice engine", 10),
        P(@"==> Installing app dependencies", "Installing app dependencies", 10),
        P(@"==> Testing CUDA", "Checking the GPU", 2),
        P(@"==> Installing Seed-VC|Cloning Plachtaa/seed-vc", "Downloading Seed-VC", 3),
        P(@"Installing torch 2\.4\.0", "Installing PyTorch for Seed-VC (about 2.5 GB)", 20),
        P(@"Installing Seed-VC dependencies", "Installing Seed-VC dependencies", 8),
        P(@"==> Installing voice models", "Installing the voice models", 20),
        P(@"==> Checking the voice engines", "Checking the voice engines", 2),
        P(@"==> Checking for FFmpeg|Setup complete!", "Checking FFmpeg", 1),
        P(@"runtime imports OK", "Validating the runtime", 2),
    };

    private static readonly Regex Tick = new Regex(@"^\s*(Collecting|Processing|Downloading|Using cached)\b", RegexOptions.IgnoreCase);
    private static readonly Regex Installing = new Regex(@"^\s*Installing collected packages", RegexOptions.IgnoreCase);
    private static readonly Regex Success = new Regex(@"^\s*Successfully installed", RegexOptions.IgnoreCase);
    /// <summary>
    /// Group 1 captures the git and Fetching-files percentages, group 2 the bar-style "NN%|" form;
    /// three digits are allowed, so values above 100 are rejected later.
    /// </summary>
    private static readonly Regex Percent = new Regex(@"(?:Receiving objects:|Resolving deltas:|Fetching \d+ files:)\s*(\d{1,3})%|(\d{1,3})%\|", RegexOptions.IgnoreCase);

    private sealed class Phase
    {
        public Regex Enter;
        public string Label;
        public double Weight;
    }

    private static Phase P(string enter, string label, double weight)
    {
        return new Phase { Enter = new Regex(enter, RegexOptions.IgnoreCase), Label = label, Weight = weight };
    }

    private int index = -1;
    private double sub;
    private int ticks;
    private bool done;

    public string Label
    {
        get
        {
            if (done) return "Complete";
            return index < 0 ? "Starting" : Phases[index].Label;
        }
    }

    public int PercentComplete
    {
        get
        {
            if (done) return 100;
            // With the 30-weight phase at index 5 half done, reached is 16 + 15 = 31, and
            // floor(100 × 31 / 124) gives 25.
            double total = 0, reached = 0;
            for (int i = 0; i < Phases.Length; i++)
            {
                total += Phases[i].Weight;
                if (i < index) reached += Phases[i].Weight;
                else if (i == index) reached += Phases[i].Weight * sub;
            }
            return (int)Math.Floor(100.0 * reached / total);
        }
    }

    public void Finish() { done = true; }

    public bool Observe(string line)
    {
        if (string.IsNullOrEmpty(line)) return false;
        // Label and percent are snapshotted so the return value reports only a visible change.
        string before = Label + PercentComplete;

        // Any banner advances to whichever phase is furthest along.
        for (int i = Phases.Length - 1; i >= 0; i--)
        {
            if (Phases[i].Enter.IsMatch(line))
            {
                // An earlier banner still matches but changes nothing, and the line is not parsed
                // further for sub-progress.
                if (i > index) { index = i; sub = 0; ticks = 0; }
                return before != Label + PercentComplete;
            }
        }
        // Lines before the first banner carry no progress.
        if (index < 0) return false;

        if (Success.IsMatch(line)) Bump(1.0);
        else if (Installing.IsMatch(line)) Bump(0.75);
        else if (Tick.IsMatch(line))
        {
            ticks++;
            // Each tick adds 0.03, so the fraction reaches its 0.6 cap after 20 ticks; the
            // installing and success lines lift it to 0.75 and 1.0.
            Bump(Math.Min(0.6, ticks * 0.03));
        }
        else
        {
            // Progress arrives carriage-return-separated, so one record holds
            // every tick of a transfer; the last one is where it is now.
            MatchCollection all = Percent.Matches(line);
            if (all.Count > 0)
            {
                Match last = all[all.Count - 1];
                string raw = last.Groups[1].Success ? last.Groups[1].Value : last.Groups[2].Value;
                int value;
                if (int.TryParse(raw, out value) && value >= 0 && value <= 100) Bump(value / 100.0);
            }
        }
        return before != Label + PercentComplete;
    }

    /// <summary>
    /// Keeps the largest fraction seen, so a lower later reading, such as a second transfer
    /// starting at 0%, cannot move the bar backwards.
    /// </summary>
    private void Bump(double value) { if (value > sub) sub = value; }
}
