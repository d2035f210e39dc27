using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace GalroLin
{
    /// <summary>
    /// Records the current boat's height against the sea under her, and logs the last seconds when she is flung upward, lifted
    /// off the water or jumps in height from one step to the next. Each world shift also gets a line of its own.
    /// </summary>
    internal class LaunchWatch : MonoBehaviour
    {
        private struct Sample { public float T, Y, Sea, Up, Tilt; public bool Shift, Kin; }
        /// <summary>
        /// At 50 fixed steps a second, 400 samples cover 8 s, enough for the 7.5 s of Before plus
        /// After.
        /// </summary>
        private const int Keep = 400;
        private readonly Sample[] _samples = new Sample[Keep];
        /// <summary>
        /// _next is the slot to write next, and _n counts the filled slots, up to Keep.
        /// </summary>
        private int _next, _n;
        /// <summary>
        /// Set well in the past so that at the start no shift seems near.
        /// </summary>
        private float _shiftAt = -100f, _shiftEnd = -100f;
        private BoatRefs _boat;
        private Rigidbody _rb;
        private Transform _t;
        private readonly SampleHeightHelper _sea = new SampleHeightHelper();
        private ShipContacts _touch;
        private bool _wasShift;
        private float _quietUntil;
        private float _dumpAt = -1f;   // when to say what happened: a little after, so the record already covers the event
        private string _why;

        private const float FastUp = 7f;       // rising past this: flung
        private const float FarUp = 3.5f;      // higher than this above the water: lifted off it
        private const float Jump = 1.2f;       // height changed this much in one step
        private const float Before = 5f, After = 2.5f;

        private void FixedUpdate()
        {
            GalroLinPlugin p = GalroLinPlugin.Instance;
            // While logging is off, the record is left as it is.
            if (p == null || p.LogLaunches == null || !p.LogLaunches.Value || !GameState.playing || GameState.currentlyLoading) return;
            BoatRefs boat = GalroLinPlugin.BoatOf(GameState.currentBoat);
            if (boat == null) { _boat = null; _n = 0; return; }
            // A new boat restarts the record. Her rigidbody is looked for on her, then on her
            // parents, then on her children. When one is found, its transform is sampled and it is
            // given a ShipContacts if it has none.
            if (boat != _boat)
            {
                _boat = boat; _n = 0;
                _t = boat.transform; _rb = boat.GetComponent<Rigidbody>();
                if (_rb == null) _rb = boat.GetComponentInParent<Rigidbody>();
                if (_rb == null) _rb = boat.GetComponentInChildren<Rigidbody>();
                if (_rb != null) { _t = _rb.transform; _touch = _rb.GetComponent<ShipContacts>(); if (_touch == null) _touch = _rb.gameObject.AddComponent<ShipContacts>(); }
            }
            if (_t == null) return;
            Vector3 pos = _t.position;
            float water = OceanHeight.GetHeight(_sea, pos);
            float up = _rb != null ? _rb.velocity.y : 0f;
            bool shift = GameState.waitingForShift;
            bool kin = _rb != null && _rb.isKinematic;
            Sample now = new Sample { T = Time.time, Y = pos.y, Sea = water, Up = up, Tilt = Vector3.Angle(_t.up, Vector3.up), Shift = shift, Kin = kin };
            // The newest sample is the slot before _next; adding Keep avoids a negative index
            // (_next 0 gives 399).
            bool had = _n > 0; Sample last = had ? _samples[(_next + Keep - 1) % Keep] : now;
            _samples[_next] = now; _next = (_next + 1) % Keep; if (_n < Keep) _n++;
            // A shift's start and end are taken from the change of the flag between steps.
            if (shift && !_wasShift) _shiftAt = Time.time;
            if (!shift && _wasShift) { _shiftEnd = Time.time; ShiftLine(); }
            _wasShift = shift;
            // Only one event waits at a time, and none is looked for in the 20 s after a dump.
            if (_dumpAt < 0f && Time.time >= _quietUntil)
            {
                string why = null;
                // Checked in this order, so only the first reason that holds is given.
                if (up > FastUp) why = "rising at " + up.ToString("F1") + " m/s";
                else if (pos.y - water > FarUp) why = (pos.y - water).ToString("F1") + " m above the sea";
                else if (had && Mathf.Abs(pos.y - last.Y) > Jump) why = "her height jumped " + (pos.y - last.Y).ToString("F1") + " m in one step";
                if (why != null) { _why = why; _dumpAt = Time.time + After; }   // note why, and say it a little later
            }
            if (_dumpAt >= 0f && Time.time >= _dumpAt) { Dump(); _dumpAt = -1f; _quietUntil = Time.time + 20f; }
        }

        private void ShiftLine()
        {
            // One line for the whole world shift: the ship's height and the sea under her while it lasted.
            float lo = float.MaxValue, hi = float.MinValue, slo = float.MaxValue, shi = float.MinValue, fast = float.MinValue;
            float jump = 0f; Sample? prev = null;
            for (int i = 0; i < _n; i++)
            {
                // Oldest first: with _next 10 and _n 400, i 0 reads slot 10.
                Sample s = _samples[(_next + Keep - _n + i) % Keep];
                // Only samples taken since the shift began.
                if (s.T < _shiftAt) continue;
                lo = Mathf.Min(lo, s.Y); hi = Mathf.Max(hi, s.Y); slo = Mathf.Min(slo, s.Sea); shi = Mathf.Max(shi, s.Sea);
                fast = Mathf.Max(fast, s.Up);
                if (prev.HasValue) jump = Mathf.Max(jump, Mathf.Abs(s.Sea - prev.Value.Sea));   // the sea's own step, frame to frame
                prev = s;
            }
            // With no sample since the shift began, no line is written.
            if (!prev.HasValue) return;
            GalroLinPlugin.Log.LogInfo("GalroLin recorder: world shift, " + (_shiftEnd - _shiftAt).ToString("F2") + " s: the ship's height " + lo.ToString("F2") + " to " + hi.ToString("F2")
                + " m, the sea under her " + slo.ToString("F2") + " to " + shi.ToString("F2") + " m (biggest jump in the sea from one step to the next " + jump.ToString("F2") + " m), rising at most "
                + fast.ToString("F1") + " m/s.");
        }

        private void Dump()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("GalroLin recorder: LAUNCH of the ").Append(_boat != null ? _boat.name : "?").Append(": ").Append(_why);
            float sinceShift = Time.time - After - _shiftEnd;   // from the end of the last world shift to the event
            // It counts as near from 2.5 s before the shift's end to 5 s after, or while a shift
            // is under way.
            sb.Append(GameState.waitingForShift || (sinceShift >= -2.5f && sinceShift < 5f) ? " (" + sinceShift.ToString("F1") + " s after a world shift)" : " (no world shift near)");
            sb.Append(", ").Append(Sun.sun != null ? ("hour " + Sun.sun.localTime.ToString("F1")) : "").Append(", the weather ");
            // A failure reading the weather must not stop the log, so it is dropped.
            try { if (WeatherStorms.instance != null) sb.Append(WeatherStorms.instance.outCurrentWeather).Append(' ').Append(WeatherStorms.instance.outCurrentLerp.ToString("F2")); }
            catch (Exception) { }
            sb.Append(".\n   seconds, height, sea under her, height over the sea, rising m/s, tilt:");
            // With a step of 0.02 s this gives 10. The 0.005 floor stops a division by zero and
            // keeps the step at 40 or less.
            int step = Mathf.Max(1, Mathf.RoundToInt(0.2f / Mathf.Max(0.005f, Time.fixedDeltaTime)));   // a line every 0.2 s
            for (int i = 0; i < _n; i += step)
            {
                Sample s = _samples[(_next + Keep - _n + i) % Keep];
                // Only from Before seconds before the event to After seconds after it.
                if (Time.time - s.T > Before + After) continue;
                // The event was noted After seconds ago, so a sample from that moment reads 0.
                sb.Append("\n   ").Append((s.T - Time.time + After).ToString("F1"))   // 0 is the event, negative before it
                    .Append("  ").Append(s.Y.ToString("F2")).Append("  ").Append(s.Sea.ToString("F2")).Append("  ").Append((s.Y - s.Sea).ToString("F2"))
                    .Append("  ").Append(s.Up.ToString("F1")).Append("  ").Append(s.Tilt.ToString("F0"))
                    .Append(s.Shift ? "  shifting" : "").Append(s.Kin ? "  kinematic" : "");
            }
            if (_touch != null) sb.Append("\n   what she touched: ").Append(_touch.Recent());
            GalroLinPlugin.Log.LogWarning(sb.ToString());
        }
    }

    /// <summary>
    /// The last hard hits the ship took, for the launch log.
    /// </summary>
    internal class ShipContacts : MonoBehaviour
    {
        private readonly List<string> _got = new List<string>();
        private void OnCollisionEnter(Collision c)
        {
            if (c == null || c.collider == null) return;
            float speed = c.relativeVelocity.magnitude;
            if (speed < 2f) return;   // gentle touches are not hits
            _got.Add(Time.time.ToString("F1") + " s " + c.collider.name + " at " + speed.ToString("F1") + " m/s");
            // Only the latest 12 hits are kept.
            if (_got.Count > 12) _got.RemoveAt(0);
        }
        internal string Recent()
        {
            if (_got.Count == 0) return "nothing hard";
            return string.Join("; ", _got.ToArray()) + " (now " + Time.time.ToString("F1") + " s)";
        }
    }
}
