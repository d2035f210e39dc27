// Stand-in for UnityEngine's audio: AudioClip (a length of samples), AudioSource (plays a clip for its length by the clock), AnimationCurve and Keyframe for its roll-off.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3
    }

    public enum AudioType
    {
        UNKNOWN = 0,
        WAV = 20
    }

    /// <summary>A sound: so many samples a channel at a rate, and so many seconds long.</summary>
    public class AudioClip : Object
    {
        internal AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? new Keyframe[0];
        }

        public Keyframe[] keys { get; }
    }

    /// <summary>
    /// A voice in the world. Play runs its clip for the clip's length over the pitch (for ever when it loops), by the unscaled clock;
    /// Pause holds the place and UnPause goes on from it. Each clip started is told to EngineHost.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private float _volume = 1f;
        private bool _playing;
        private bool _paused;
        private float _pos;       // seconds of the clip played before _mark
        private float _mark;      // the clock when it last started or went on
        private AnimationCurve _rolloff;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) _rolloff = curve;
        }

        // Seconds of the clip played so far.
        private float Played => _pos + (_paused ? 0f : (Time.unscaledTime - _mark) * Mathf.Abs(pitch));

        public bool isPlaying => _playing && !_paused && clip != null && (loop || Played < clip.length);

        public void Play()
        {
            if (clip == null || !isActiveAndEnabled) return;
            _playing = true;
            _paused = false;
            _pos = 0f;
            _mark = Time.unscaledTime;
            EngineHost.RaiseClipStarted(this, clip);
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null || !isActiveAndEnabled) return;
            EngineHost.RaiseClipStarted(this, clip);
        }

        public void Stop()
        {
            _playing = false;
            _paused = false;
        }

        public void Pause()
        {
            if (!_playing || _paused) return;
            _pos = Played;
            _paused = true;
        }

        public void UnPause()
        {
            if (!_paused) return;
            _paused = false;
            _mark = Time.unscaledTime;
        }

        /// <summary>A new object at the point plays the clip once, and is destroyed when it is over.</summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            AudioSource source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length);
        }
    }
}
