// Stand-in for the Unity player loop: the host's handle on the engine (frames, time, keys, scenes, reset).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        // Behaviours that have had Awake, in that order (the order of the frame's calls).
        private static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<Object, float> PendingDestroy = new Dictionary<Object, float>();
        private static float _fixedTime;

        // Keys held down this frame (KeyboardShortcut reads it); the host clears it after a frame.
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();

        public static event Action<AudioSource, AudioClip> ClipStarted;

        internal static void RaiseClipStarted(AudioSource source, AudioClip clip)
        {
            ClipStarted?.Invoke(source, clip);
        }

        // Destroys every scene object and scene (loose assets - clips, materials, textures - stay, as they do across Unity's scene loads); time and frameCount back to 0; keys cleared.
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null)
                {
                    DestroyNow(go);
                }
            }
            GameObject.All.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            PendingDestroy.Clear();
            Held.Clear();
            SceneManager.Reset();
            Time.Reset();
            _fixedTime = 0f;
        }

        // A loaded scene, found by SceneManager.GetSceneByBuildIndex.
        public static Scene AddScene(int buildIndex, string name) => SceneManager.Add(buildIndex, name);

        // One frame of dt seconds: Start, FixedUpdate, Update, coroutines, animators, LateUpdate, then the frame's Destroys.
        public static void Step(float dt)
        {
            Time.Advance(dt);
            RunStarts();
            Time.inFixedStep = true;
            // There is no cap on fixed steps a frame, unlike Unity's Time.maximumDeltaTime, so a
            // long dt runs every step it covers. For example, from time 0, Step(0.05) runs
            // FixedUpdate at 0.02 and 0.04 and leaves 0.01 for the next frame.
            while (_fixedTime + Time.fixedDeltaTime <= Time.time + 1e-5f)
            {
                _fixedTime += Time.fixedDeltaTime;
                Call("FixedUpdate");
            }
            Time.inFixedStep = false;
            Call("Update");
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.Due)
                {
                    co.Resume();
                }
            }
            Coroutines.RemoveAll(co => co.Done);
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b is Animator animator && b.Running)
                {
                    animator.Advance(Time.deltaTime);
                }
            }
            Call("LateUpdate");
            var due = new List<Object>();
            foreach (KeyValuePair<Object, float> pending in PendingDestroy)
            {
                if (pending.Value <= Time.time + 1e-5f)
                {
                    due.Add(pending.Key);
                }
            }
            foreach (Object o in due)
            {
                PendingDestroy.Remove(o);
                if (!o.IsDead)
                {
                    DestroyNow(o);
                }
            }
            Behaviours.RemoveAll(b => b.IsDead);
        }

        // Start, once, for every running behaviour that has not had it (and for those that Start itself makes).
        private static void RunStarts()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                bool any = false;
                foreach (Behaviour b in Behaviours.ToArray())
                {
                    if (!b.started && b.Running)
                    {
                        b.started = true;
                        any = true;
                        b.Send("Start");
                    }
                }
                if (!any)
                {
                    return;
                }
            }
        }

        private static void Call(string message)
        {
            foreach (Behaviour b in Behaviours.ToArray())
            {
                if (b.started && b.Running && b is MonoBehaviour m && m.Has(message))
                {
                    m.Send(message);
                }
            }
        }

        internal static void Register(Behaviour b)
        {
            Behaviours.Add(b);
        }

        internal static void Track(Coroutine co)
        {
            Coroutines.Add(co);
        }

        internal static void ScheduleDestroy(Object o, float at)
        {
            if (!PendingDestroy.TryGetValue(o, out float when) || at < when)
            {
                PendingDestroy[o] = at;
            }
        }

        // Destroys at once: OnDisable and OnDestroy, then the object (with its whole tree) is gone and compares equal to null.
        internal static void DestroyNow(Object o)
        {
            if (o is GameObject go)
            {
                List<Behaviour> behaviours = go.transform.Collect<Behaviour>(true);
                foreach (Behaviour b in behaviours)
                {
                    Unhook(b);
                }
                foreach (Transform t in go.transform.Collect<Transform>(true))
                {
                    foreach (Component c in t.gameObject.Components)
                    {
                        c.destroyed = true;
                    }
                    t.gameObject.destroyed = true;
                }
                GameObject.All.RemoveAll(g => g.destroyed);
                go.transform.Detach();
            }
            else if (o is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
            }
            else if (o is Component c)
            {
                if (c is Behaviour b)
                {
                    Unhook(b);
                }
                c.gameObject.Components.RemoveAll(x => ReferenceEquals(x, c));
                c.destroyed = true;
            }
            else
            {
                Object.Loose.RemoveAll(x => ReferenceEquals(x, o));
                o.destroyed = true;
            }
        }

        private static void Unhook(Behaviour b)
        {
            if (b.onEnabled)
            {
                b.onEnabled = false;
                b.Send("OnDisable");
            }
            if (b is MonoBehaviour m)
            {
                m.StopAllCoroutines();
            }
            if (b.awoken)
            {
                b.Send("OnDestroy");
            }
        }
    }

    public static class Time
    {
        private static float _deltaTime;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        internal static bool inFixedStep;

        // Inside FixedUpdate it is the fixed step, as in Unity.
        public static float deltaTime => inFixedStep ? fixedDeltaTime : _deltaTime;

        /// <summary>
        /// There is no timeScale here: time, unscaledTime and realtimeSinceStartup all advance by
        /// the same dt. In Unity, time and deltaTime are scaled by Time.timeScale, and
        /// realtimeSinceStartup follows the real clock.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            _deltaTime = dt;
            time += _deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            unscaledTime = 0f;
            realtimeSinceStartup = 0f;
            frameCount = 0;
            _deltaTime = 0f;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }
}
