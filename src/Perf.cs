/*
 * Adds up Stopwatch ticks for each measured section and reports them as average milliseconds per
 * frame. A caller reads Now before a section, then calls Add with a slot constant. Report divides
 * by the frame count, and Reset clears the totals. The slot constants index both Names and Ticks,
 * so all three must stay in the same order.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace JetCheatMod
{
    // Where the mod's own frame time goes.
    internal static class Perf
    {
        /// <summary>
        /// Position i names slot i, for example Sky = 7 is "sky".
        /// </summary>
        private static readonly string[] Names = { "jet", "screens", "other jets",
            "jet labels", "bots", "dogfight hud", "jet hud", "sky" };
        private static readonly long[] Ticks = new long[Names.Length];

        internal static long Now
        {
            get { return Stopwatch.GetTimestamp(); }
        }

        internal static void Add(int slot, long since)
        {
            Ticks[slot] += Stopwatch.GetTimestamp() - since;
        }

        internal static void Reset()
        {
            for (int i = 0; i < Ticks.Length; i++)
            {
                Ticks[i] = 0;
            }
        }

        internal static string Report(int frames)
        {
            StringBuilder text = new StringBuilder();
            double total = 0;
            for (int i = 0; i < Ticks.Length; i++)
            {
                // With Frequency 10,000,000, 50,000,000 ticks over 1000 frames give 5000 ms / 1000
                // = 5 ms. Math.Max turns a frame count of 0 into 1.
                double ms = Ticks[i] * 1000.0 / Stopwatch.Frequency
                    / Math.Max(1, frames);
                total += ms;
                // Slots under 0.005 ms still count toward the total but are left out of the list.
                if (ms < .005)
                {
                    continue;
                }
                if (text.Length > 0)
                {
                    text.Append(", ");
                }
                text.Append(Names[i]).Append(' ').Append(ms.ToString("0.00")).Append(" ms");
            }
            // The result reads like "mod total 1.25 ms per frame (jet 1.00 ms, sky 0.25 ms)".
            return "mod total " + total.ToString("0.00") + " ms per frame ("
                + text + ")";
        }

        internal const int Jet = 0;
        internal const int Screens = 1;
        internal const int Remote = 2;
        internal const int RemoteGui = 3;
        internal const int Bots = 4;
        internal const int DogfightGui = 5;
        internal const int JetGui = 6;
        internal const int Sky = 7;
    }
}
