using System;
using System.Collections.Generic;

namespace GalroLin
{
    /// <summary>Finds the raised steps along a centreline: a higher floor rising off a wide, level one, each given as where along it lies and its level.</summary>
    internal static class RailWalk
    {
        internal const float Step = 0.08f;               // sampling steps along the centreline
        private const float MinRise = 0.45f, MaxRise = 1.6f, MinFloor = 0.3f, MostWide = 0.7f, MostBelow = 0.1f;
        private const float PastTheEdge = 0.1f, SameFloor = 0.06f, Below = 0.1f;
        private const float SamePeak = 0.03f;

        /// <summary>The raised steps along a centreline, each as where along it lies and its level.</summary>
        internal static List<KeyValuePair<float, float>> Along(Func<float, float> top, float length)
        {
            var steps = new List<KeyValuePair<float, float>>();
            // stepped is the lowest level a floor may have and still be wide, so a floor after a
            // step may be at most 0.1 below the one before.
            bool have = false, wide = false; float at = 0f, was = 0f, floorLevel = 0f, stepped = float.MinValue;
            for (float r = 0f; r <= length; r += Step)
            {
                float h = top(r);
                if (float.IsNaN(h))      // nothing walkable there: says nothing about the floor
                { have = wide = false; continue; }
                if (!have) { have = true; was = h; at = r; continue; }
                if (Math.Abs(h - was) <= SameFloor) // the same floor, measured a step further along
                {
                    was = h;
                    // A floor becomes wide once it has held level for 0.3 since it began.
                    if (r - at >= MinFloor && was >= stepped)   // long enough and not below the last step: a wide floor
                    { floorLevel = was; wide = true; }
                    continue;
                }
                if (wide)               // a rise off a wide floor
                {
                    float rise = h - floorLevel;
                    if (rise >= MinRise && rise <= MaxRise)
                    {
                        float stepAt, stepLevel, end;
                        if (OverTheTop(top, r, h, floorLevel, length, out stepAt, out stepLevel, out end))
                        {
                            steps.Add(new KeyValuePair<float, float>(stepAt, stepLevel));
                            stepped = floorLevel - PastTheEdge;
                            wide = false;                           // one step per wide floor
                            // The loop adds Step back, so sampling resumes exactly at end.
                            r = end - Step; have = false; continue; // begin measuring where the raised bit ends
                        }
                    }
                    else if (rise > MaxRise || rise < -MostBelow) wide = false;
                }
                was = h; at = r;        // a new floor: begin sampling from here
            }
            return steps;
        }

        /// <summary>At a rise off a wide floor: is it a short raised bit that comes down again? Then where its top lies, its level,
        /// and where it ends (all centreline distances).</summary>
        static bool OverTheTop(Func<float, float> top, float start, float first, float floor, float length,
                               out float at, out float peak, out float end)
        {
            at = start; peak = first; end = start;
            float under = start, atpeak = start; int low = 0;
            for (float q = start + Step; q <= start + MostWide + Step && q <= length + Step; q += Step)
            {
                float h = top(q);
                if (float.IsNaN(h) || h < floor - MostBelow)    // past the raised bit: back down, or nothing there
                { end = q; at = (under + atpeak) * 0.5f; return true; }
                if (h - floor > MaxRise) return false;          // climbs too far to be a step
                // That is below floor + 0.225.
                if (h - floor < MinRise * 0.5f)                 // near the wide floor's level again
                { if (++low >= 2) return false; }               // twice running: not a step
                else { low = 0; if (h > peak + SamePeak) { peak = h; under = q; atpeak = q; } else if (h >= peak - SamePeak) atpeak = q; }
            }
            // Still raised at the end of the range: not a step.
            return false;
        }
    }
}
