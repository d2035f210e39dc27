// Stand-in for Dangerous Waters' DWPirateNerve: a pirate crew's nerve, lost to blows (the host deals them); shaken below half.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DangerousWaters
{
    public class DWPirateNerve : MonoBehaviour
    {
        public const float ShockedBelow = 50f;

        public float Nerve = 100f;

        public bool Shocked
        {
            get { return Nerve < ShockedBelow; }
        }

        /// <summary>Changes the nerve by delta (a blow is negative); GalroLin's prefix deepens blows while she defends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Apply(float delta)
        {
            Nerve = Mathf.Clamp(Nerve + delta, 0f, 100f);
        }

        /// <summary>The host's "pirate hit N": you deal the nearest pirate crew a blow of N, as Dangerous Waters does when
        /// you hit her ship; returns her nerve before and after, and whether she is shaken.</summary>
        public static string Hit(float blow)
        {
            Vector3 you = Refs.charController.transform.position;
            DWPirateNerve nearest = null;
            foreach (DWPirateNerve crew in FindObjectsOfType<DWPirateNerve>())
            {
                if (nearest == null || Vector3.Distance(crew.transform.position, you) < Vector3.Distance(nearest.transform.position, you))
                {
                    nearest = crew;
                }
            }
            if (nearest == null)
            {
                throw new InvalidOperationException("There is no pirate crew to hit.");
            }
            float before = nearest.Nerve;
            nearest.Apply(-blow);
            return "her nerve " + before.ToString("F1", CultureInfo.InvariantCulture) + " -> "
                + nearest.Nerve.ToString("F1", CultureInfo.InvariantCulture) + (nearest.Shocked ? ", shaken" : ", not shaken");
        }
    }
}
