// Stand-in for Crest's ocean height query and the game's helper over it: a flat sea at SeaLevel (0 unless the host sets it).
using UnityEngine;

namespace Crest
{
    public class SampleHeightHelper
    {
        // The height of the sea surface everywhere; the host may raise or lower it.
        public static float SeaLevel;

        private Vector3 _queryPos;
        private bool _ready;

        public void Init(Vector3 queryPos, float minLength = 0f)
        {
            _queryPos = queryPos;
            _ready = true;
        }

        // The sea height under the point given to Init; false before Init.
        public bool Sample(out float height)
        {
            // The sea here is flat and the sample is ready at once; Crest's real sample follows
            // the waves and can fail.
            height = SeaLevel;
            return _ready;
        }
    }
}

// The game's one-call sea height: sets the helper to the point and reads it.
public static class OceanHeight
{
    public static float GetHeight(Crest.SampleHeightHelper helper, Vector3 at)
    {
        helper.Init(at);
        return helper.Sample(out float height) ? height : Crest.SampleHeightHelper.SeaLevel;
    }
}
