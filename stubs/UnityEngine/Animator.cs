// Stand-in for UnityEngine's Animator, AnimatorStateInfo and RuntimeAnimatorController: a one-layer state machine driven by its controller and the integer "State".
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2
    }

    /// <summary>A controller: its states (the first is where it starts) and its float parameters' defaults.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimState> States = new List<AnimState>();
        internal readonly Dictionary<string, float> FloatDefaults = new Dictionary<string, float>();

        internal AnimState Find(string name)
        {
            foreach (AnimState s in States)
            {
                if (s.Name == name) return s;
            }
            return null;
        }

        /// <summary>The state the integer "State" picks, if any.</summary>
        internal AnimState Picked(int value)
        {
            foreach (AnimState s in States)
            {
                if (s.Value == value) return s;
            }
            return null;
        }
    }

    /// <summary>One state of a controller: its clip's length, whether it loops, the "State" value that picks it,
    /// the state that follows a one-shot, and the float parameter its speed is multiplied by.</summary>
    internal class AnimState
    {
        internal string Name;
        internal int Value = -1;
        internal bool Loop = true;
        internal float Frames = 30f;
        internal float Fps = 30f;
        internal string Next;
        internal string SpeedParam;

        internal float Length => Frames / Fps;
    }

    public struct AnimatorStateInfo
    {
        private readonly int _fullPathHash;
        private readonly int _shortNameHash;
        private readonly float _normalizedTime;
        private readonly float _length;

        internal AnimatorStateInfo(AnimState s, float time)
        {
            _fullPathHash = Animator.StringToHash("Base Layer." + s.Name);
            _shortNameHash = Animator.StringToHash(s.Name);
            _length = s.Length;
            _normalizedTime = _length > 0f ? time / _length : 1f;
        }

        public int fullPathHash => _fullPathHash;
        public int shortNameHash => _shortNameHash;
        public float normalizedTime => _normalizedTime;
        public float length => _length;

        /// <summary>The state's own name or its full path ("Base Layer.Name").</summary>
        public bool IsName(string name)
        {
            int h = Animator.StringToHash(name);
            return h == _shortNameHash || h == _fullPathHash;
        }
    }

    /// <summary>
    /// Plays one state at a time. A looping state gives way at once to the state the integer "State" picks;
    /// a one-shot plays to its end, then goes to its named next state, else to the picked one, else holds its last frame.
    /// CrossFade runs a timed transition; Play jumps.
    /// </summary>
    public class Animator : Behaviour
    {
        private static readonly int StateParam = StringToHash("State");

        private RuntimeAnimatorController _controller;
        private string _cur;          // the state playing, by name
        private float _curTime;       // seconds into it
        private string _next;         // the state faded to, during a transition
        private float _nextTime;
        private float _fadeLeft;      // seconds of the transition left
        private Dictionary<int, int> _ints = new Dictionary<int, int>();
        private Dictionary<int, float> _floats = new Dictionary<int, float>();

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                Rebind();
            }
        }

        public static int StringToHash(string name)
        {
            // CRC-32 of the UTF-8 bytes, as Unity hashes names.
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            return (int)~crc;
        }

        public void SetInteger(string name, int value) => _ints[StringToHash(name)] = value;

        public int GetInteger(string name) => _ints.TryGetValue(StringToHash(name), out int v) ? v : 0;

        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimState s = State(_cur);
            return s != null ? new AnimatorStateInfo(s, _curTime) : default(AnimatorStateInfo);
        }

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex)
        {
            AnimState s = State(_next);
            return s != null ? new AnimatorStateInfo(s, _nextTime) : default(AnimatorStateInfo);
        }

        public bool IsInTransition(int layerIndex) => _next != null;

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            AnimState s = _controller != null ? _controller.Find(stateName) : null;
            if (s == null) return;   // Unity only warns of a state it cannot find
            _cur = s.Name;
            _curTime = (float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime) * s.Length;
            _next = null;
        }

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        {
            AnimState from = State(_cur);
            AnimState to = _controller != null ? _controller.Find(stateName) : null;
            if (to == null) return;
            float fade = from != null ? normalizedTransitionDuration * from.Length : 0f;
            if (fade <= 0f)
            {
                Play(stateName, layer, normalizedTimeOffset);
                return;
            }
            _next = to.Name;
            _nextTime = (float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset) * to.Length;
            _fadeLeft = fade;
        }

        /// <summary>Back to the controller's first state, with its parameters at their defaults.</summary>
        public void Rebind()
        {
            _ints.Clear();
            _floats.Clear();
            _next = null;
            _curTime = 0f;
            _cur = _controller != null && _controller.States.Count > 0 ? _controller.States[0].Name : null;
            if (_controller != null)
            {
                foreach (KeyValuePair<string, float> p in _controller.FloatDefaults)
                {
                    _floats[StringToHash(p.Key)] = p.Value;
                }
            }
        }

        public void Update(float deltaTime) => Advance(deltaTime);

        /// <summary>One step of dt: the clock of the state (and of the one faded to), then the state machine's moves.</summary>
        internal void Advance(float dt)
        {
            AnimState cur = State(_cur);
            if (cur == null) return;
            if (_next != null)
            {
                _curTime += dt * Rate(cur);
                _nextTime += dt * Rate(State(_next));
                _fadeLeft -= dt;
                if (_fadeLeft > 0f) return;
                _cur = _next;
                _curTime = _nextTime;
                _next = null;
            }
            else
            {
                _curTime += dt * Rate(cur);
            }
            _ints.TryGetValue(StateParam, out int value);
            for (int i = 0; i < 8; i++)
            {
                cur = State(_cur);
                AnimState picked = _controller.Picked(value);
                if (cur.Loop)
                {
                    if (picked != null && picked != cur)
                    {
                        _cur = picked.Name;
                        _curTime = 0f;
                    }
                    return;
                }
                if (_curTime < cur.Length) return;
                AnimState then = cur.Next != null ? _controller.Find(cur.Next) : picked;
                if (then == null || then == cur) return;   // held on its last frame
                _curTime -= cur.Length;
                _cur = then.Name;
            }
        }

        private AnimState State(string name) => name != null && _controller != null ? _controller.Find(name) : null;

        private float Rate(AnimState s)
        {
            if (s == null || s.SpeedParam == null) return 1f;
            return _floats.TryGetValue(StringToHash(s.SpeedParam), out float f) ? f : 1f;
        }
    }
}
