using UnityEngine;

namespace GalroLin
{
    // A live mesh cat in the tavern: a single pose state machine on its humanoid Animator, with a distance-faded 3D purr.
    internal class TavernCat : MonoBehaviour
    {
        private const int Sit = 2, Lie = 3, Curl = 4, Groom = 9;
        internal CatKeeper Keeper;
        private Animator _a;            // the cat's humanoid Animator
        private AudioSource _purr;      // the 3D purr voice
        private float _until;           // when to pick a new pose
        private bool _soft;             // alternating the soft/strong purr
        private bool _purring;          // distance-fade: cat is currently purring
        private int _pose = -1;         // current pose state

        void Start()
        {
            _a = GetComponentInChildren<Animator>();                            // the cat's own humanoid rig
            _purr = gameObject.AddComponent<AudioSource>();
            _purr.spatialBlend = 1f;
            _purr.rolloffMode = AudioRolloffMode.Linear;
            _purr.minDistance = .5f;
            _purr.maxDistance = 6f;                                             // short hearing range — the pay-off is walking up to a sleeping cat
            _purr.playOnAwake = false;
            _purr.dopplerLevel = 0f;
            if (_a != null) { _a.SetInteger("State", Sit); _a.Play("Sit", 0, Random.value); _pose = Sit; }  // start it sitting, desynced
            _until = Time.time + Random.Range(20f, 60f);
            if (GalroLinPlugin.Instance != null) GalroLinPlugin.Instance.StartCoroutine(DogSounds.LoadCat());
        }

        void Update()
        {
            if (_a == null) return;
            // Returns before the pose timer and the fade, so neither advances while time is
            // stopped.
            if (Time.deltaTime <= 0f) { if (_purr.isPlaying) _purr.Pause(); return; }  // paused — cat frozen mid-pose
            _purr.UnPause();
            if (Time.time >= _until) // pick the next pose
            {
                float r = Random.value;
                // After a groom the next pose is always Sit, whatever r rolled, so grooms never
                // chain.
                if (_pose == Groom) { _pose = Sit; _until = Time.time + Random.Range(10f, 30f); } // groom is a brief beat, then sat
                else if (r < .45f) { _pose = Sit; _until = Time.time + Random.Range(20f, 60f); }
                else if (r < .65f) { _pose = Groom; _until = Time.time + Random.Range(6f, 12f); }
                else if (r < .85f) { _pose = Lie; _until = Time.time + Random.Range(30f, 90f); }
                else { _pose = Curl; _until = Time.time + Random.Range(40f, 120f); }
                _a.SetInteger("State", _pose);
            }
            // The purr plays only while the player is within 2 units: it fades in as they approach and fades out once they leave. Slow fade-in/out, not a cut.
            bool near = Refs.charController != null && Vector3.Distance(Refs.charController.transform.position, transform.position) < 2f;
            // The setting is clamped to 0..1 and scaled by .45; with no Keeper, .7 gives .315.
            float vol = (Keeper != null ? Mathf.Clamp01(Keeper.SoundVolume.Value) : .7f) * .45f;      // spatial source
            if (!near)
            {
                // Clearing _purring here makes the next approach start again from silence.
                if (!_purr.isPlaying) { _purring = false; return; }
                // Fades at one volume unit per second, so dropping from the full .45 to zero takes
                // about .45 s.
                _purr.volume = Mathf.MoveTowards(_purr.volume, 0f, Time.deltaTime);
                if (_purr.volume <= 0f) { _purr.Stop(); _purring = false; }
                return;
            }
            // When a clip ends while the player stays near, the other variant starts at the
            // current volume, since _purring is still set.
            if (!_purr.isPlaying)
            {
                _soft = !_soft;                                                 // alternate cat_purr / cat_purr_soft
                AudioClip c = DogSounds.Clip(_soft ? "cat_purr_soft" : "cat_purr");
                // Without a clip nothing plays, and this retries next frame.
                if (c == null) return;
                _purr.clip = c;
                if (!_purring) _purr.volume = 0f;                               // fade in from silence
                _purring = true;
                _purr.Play();
            }
            _purr.volume = Mathf.MoveTowards(_purr.volume, vol, Time.deltaTime);
        }
    }
}
