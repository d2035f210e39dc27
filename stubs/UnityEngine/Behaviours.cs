// Stand-in for UnityEngine's Behaviour and MonoBehaviour: enabled, the lifecycle messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        private bool _enabled = true;
        // Engine bookkeeping (never copied by Instantiate: see Object.CopyFields).
        internal bool awoken;
        internal bool started;
        internal bool onEnabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled != value)
                {
                    _enabled = value;
                    Refresh();
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy && !IsDead;

        // Runs every frame: awake, enabled, on an active live object.
        internal bool Running => onEnabled && !IsDead;

        // Awake, the first time the object stands active in a scene.
        internal void Wake()
        {
            if (!awoken && !IsDead && !gameObject.isAsset && gameObject.activeInHierarchy)
            {
                awoken = true;
                EngineHost.Register(this);
                Send("Awake");
            }
        }

        // OnEnable or OnDisable when the behaviour starts or stops running.
        internal void Refresh()
        {
            bool live = awoken && _enabled && !IsDead && gameObject.activeInHierarchy;
            if (live && !onEnabled)
            {
                onEnabled = true;
                Send("OnEnable");
            }
            else if (!live && onEnabled)
            {
                onEnabled = false;
                Send("OnDisable");
            }
        }

        internal virtual void Send(string message)
        {
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private readonly List<Coroutine> _coroutines = new List<Coroutine>();

        // Calls the named message (any access, declared here or in a base class) if the class has one.
        internal override void Send(string message)
        {
            MethodInfo m = Find(GetType(), message);
            if (m == null)
            {
                return;
            }
            object result;
            try
            {
                result = m.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, this);
                return;
            }
            if (result is IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }

        internal bool Has(string message) => Find(GetType(), message) != null;

        private static MethodInfo Find(Type type, string message)
        {
            if (!Messages.TryGetValue(type, out Dictionary<string, MethodInfo> methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                Messages[type] = methods;
            }
            if (!methods.TryGetValue(message, out MethodInfo found))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                methods[message] = found;
            }
            return found;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            if (IsDead || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            EngineHost.Track(co);
            co.Resume();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in _coroutines.ToArray())
            {
                co.Stop();
            }
        }

        internal void Forget(Coroutine co)
        {
            _coroutines.Remove(co);
        }
    }

    public class YieldInstruction
    {
    }

    // A running coroutine: a stack of iterators (a yielded IEnumerator runs nested, at once).
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private int _resumeFrame;
        private Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }
        internal bool Done { get; private set; }

        internal void Stop()
        {
            Done = true;
            _stack.Clear();
            Owner.Forget(this);
        }

        // Ready to go on in this frame's coroutine pass.
        internal bool Due => !Done && Time.frameCount >= _resumeFrame && (_waitFor == null || _waitFor.Done);

        // Runs the iterators until one yields (null or anything else: the next frame) or all are done.
        internal void Resume()
        {
            _waitFor = null;
            while (!Done && _stack.Count > 0)
            {
                if (Owner.IsDead)
                {
                    Stop();
                    return;
                }
                IEnumerator top = _stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, Owner);
                    Stop();
                    return;
                }
                if (!more)
                {
                    _stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (y is Coroutine other && !other.Done)
                {
                    _waitFor = other;
                }
                // Any other yielded value, a YieldInstruction of any kind included, holds the
                // coroutine only until the next frame here; Unity waits as the instruction asks,
                // for example a number of seconds or the end of an async operation.
                _resumeFrame = Time.frameCount + 1;
                return;
            }
            if (!Done)
            {
                Stop();
            }
        }
    }
}
