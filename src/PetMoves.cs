using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GalroLin
{
    /// <summary>
    /// Small animations for a pet: the tail wagging, the jaw panting and the shape of the mouth.
    /// </summary>
    internal static class PetMoves
    {
        private const float WagPerSecond = 11f, WagDegrees = 13f, WagLag = 0.7f;
        private const float Breath = 8f, JawDegrees = 11f, JawBreath = 4f;

        /// <summary>
        /// Every bone with "tail" in its name, in any case, ordered by depth. Bones of equal depth
        /// keep their order in the bone list.
        /// </summary>
        internal static Transform[] TailOf(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.bones == null) return new Transform[0];
            var tails = new List<KeyValuePair<int, Transform>>();   // nearest the body first, its depth in the skeleton for the lag
            foreach (Transform b in smr.bones)
            {
                if (b == null) continue;
                if (b.name.ToLowerInvariant().IndexOf("tail") < 0) continue;
                int depth = 0; for (Transform t = b; t != null; t = t.parent) depth++;
                tails.Add(new KeyValuePair<int, Transform>(depth, b));
            }
            return tails.OrderBy(e => e.Key).Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// The swing is applied on top of the current rotation, so it adds up unless the pose is
        /// reset between calls.
        /// </summary>
        internal static void Wag(Transform[] tail, Vector3 up, float time, float amount)
        {
            if (tail == null) return;
            for (int i = 0; i < tail.Length; i++)
            {
                if (tail[i] == null) continue;
                // Each segment lags 0.7 rad behind the one before; at amount 1 it swings up to 13°
                // either way.
                float swing = Mathf.Sin(time * WagPerSecond - i * WagLag) * WagDegrees * amount;
                tail[i].rotation = Quaternion.AngleAxis(swing, up) * tail[i].rotation;
            }
        }

        internal static Transform JawOf(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.bones == null) return null;
            // Only a bone named exactly "jaw", case counted.
            foreach (Transform b in smr.bones) if (b != null && b.name == "jaw") return b;
            return null;
        }

        internal static void Pant(Transform jaw, Vector3 side, float time, float amount)
        {
            if (jaw == null) return;
            // At amount 1 the jaw opens between 7° and 15° about side.
            jaw.rotation = Quaternion.AngleAxis((JawDegrees + Mathf.Sin(time * Breath) * JawBreath) * amount, side) * jaw.rotation;
        }

        /// <summary>Where the mouth's corners go at the moment: 100 at rest, moving with the breath as amount grows.</summary>
        internal static float Lips(float time, float amount) { return Mathf.Lerp(100f, 30f + Mathf.Sin(time * Breath) * 18f, amount); }
    }
}
