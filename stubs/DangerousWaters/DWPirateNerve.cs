// Stand-in for Dangerous Waters' DWPirateNerve: a pirate crew's nerve, lost to blows; shaken below half.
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
    }
}
