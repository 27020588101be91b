// Stand-in for the Unity engine's player loop (the host's part of Unity): frames with Start, FixedUpdate,
// Update, coroutines, LateUpdate, tweens, end-of-frame coroutines and deferred destroys; Time, Coroutine
// and the yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DG.Tweening;

namespace UnityEngine
{
    public static class FrameLoop
    {
        static readonly List<GameObject> _objects = new List<GameObject>();
        static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        static readonly List<Object> _toDestroy = new List<Object>();
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        static double _lastFrameStart;

        public const float framesPerSecond = 60f;

        public static bool quitRequested { get; private set; }

        /// <summary>
        /// Runs on the main thread at the start of each frame, before Start and Update; the player's
        /// input is applied here.
        /// </summary>
        public static event Action onFrameStart;

        internal static bool inEndOfFrame;

        internal static void Register(GameObject gameObject) => _objects.Add(gameObject);

        internal static IEnumerable<GameObject> AllGameObjects() => _objects.Where(go => !go._destroyed).ToList();

        internal static void QueueDestroy(Object obj)
        {
            if (!_toDestroy.Contains(obj))
            {
                _toDestroy.Add(obj);
            }
        }

        /// <summary>
        /// Plays one frame.
        /// </summary>
        public static void Frame()
        {
            var now = _clock.Elapsed.TotalSeconds;
            var realDelta = Time.frameCount == 0 ? 1f / framesPerSecond : (float)Math.Min(now - _lastFrameStart, 1f / 3f);
            _lastFrameStart = now;
            Time.frameCount++;
            Time.unscaledDeltaTime = realDelta;
            Time.unscaledTime += realDelta;
            Time.deltaTime = realDelta * Time.timeScale;
            Time.time += Time.deltaTime;

            onFrameStart?.Invoke();

            var behaviours = ActiveBehaviours();
            foreach (var behaviour in behaviours.Where(b => !b._started))
            {
                if (IsRunning(behaviour))
                {
                    behaviour._started = true;
                    behaviour.SendMessageToSelf("Start");
                }
            }
            // FixedUpdate is sent once per frame, right before Update, and Time.deltaTime during
            // it is the frame's delta. Unity runs FixedUpdate on a fixed timestep instead, so it
            // can run zero, one or several times in one frame.
            SendToRunning(behaviours, "FixedUpdate");
            SendToRunning(behaviours, "Update");
            ResumeCoroutines(false);
            SendToRunning(behaviours, "LateUpdate");
            DOTween.UpdateTweens(Time.deltaTime, Time.unscaledDeltaTime);
            inEndOfFrame = true;
            ResumeCoroutines(true);
            inEndOfFrame = false;
            ProcessDestroys();
            Input.EndFrame();
        }

        /// <summary>
        /// Waits out the rest of the frame's time, so frames come about 60 a second.
        /// </summary>
        public static void WaitForNextFrame()
        {
            var wait = _lastFrameStart + 1.0 / framesPerSecond - _clock.Elapsed.TotalSeconds;
            if (wait > 0)
            {
                Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        /// <summary>
        /// Plays frames in real time until Quit.
        /// </summary>
        public static void Run()
        {
            while (!quitRequested)
            {
                Frame();
                WaitForNextFrame();
            }
        }

        /// <summary>
        /// Plays frames in real time until the condition holds or the seconds have passed; tells
        /// whether the condition held.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float seconds)
        {
            var end = _clock.Elapsed.TotalSeconds + seconds;
            while (!condition())
            {
                if (_clock.Elapsed.TotalSeconds > end)
                {
                    return false;
                }
                Frame();
                WaitForNextFrame();
            }
            return true;
        }

        public static void RunFor(float seconds) => RunUntil(() => false, seconds);

        /// <summary>
        /// Sends OnApplicationQuit and ends Run.
        /// </summary>
        public static void Quit()
        {
            SendToRunning(ActiveBehaviours(), "OnApplicationQuit");
            quitRequested = true;
        }

        /// <summary>
        /// Drops every object, coroutine and tween at once, with no messages, for a new scene.
        /// </summary>
        public static void Clear()
        {
            foreach (var go in _objects)
            {
                go._destroyed = true;
                go._components.ForEach(c => c._destroyed = true);
            }
            _objects.Clear();
            _coroutines.Clear();
            _toDestroy.Clear();
            DOTween.KillAll();
            Input.Reset();
            quitRequested = false;
            Time.timeScale = 1f;
        }

        static List<MonoBehaviour> ActiveBehaviours()
        {
            return _objects.Where(go => !go._destroyed && go.activeInHierarchy)
                .SelectMany(go => go._components.OfType<MonoBehaviour>())
                .ToList();
        }

        static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour._destroyed && behaviour._awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        static void SendToRunning(List<MonoBehaviour> behaviours, string message)
        {
            foreach (var behaviour in behaviours)
            {
                if (IsRunning(behaviour) && behaviour._started)
                {
                    behaviour.SendMessageToSelf(message);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            _coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var coroutine in _coroutines.Where(c => c._owner == owner).ToList())
            {
                coroutine.Stop();
            }
        }

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var coroutine in _coroutines.ToList())
            {
                if (coroutine.CanResume(endOfFrame))
                {
                    coroutine.Step();
                }
            }
            _coroutines.RemoveAll(c => c._done);
        }

        static void ProcessDestroys()
        {
            while (_toDestroy.Count > 0)
            {
                var batch = _toDestroy.ToList();
                _toDestroy.Clear();
                foreach (var obj in batch)
                {
                    if (obj._destroyed)
                    {
                        continue;
                    }
                    if (obj is GameObject go)
                    {
                        DestroyGameObject(go);
                    }
                    else if (obj is Component component)
                    {
                        DestroyComponent(component, component.gameObject.activeInHierarchy);
                        component.gameObject._components.Remove(component);
                    }
                    else
                    {
                        obj._destroyed = true;
                    }
                }
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            foreach (var transform in root.transform.SelfAndDescendants().ToList())
            {
                var go = transform.gameObject;
                bool wasActive = go.activeInHierarchy;
                foreach (var component in go._components.ToList())
                {
                    DestroyComponent(component, wasActive);
                }
                go._destroyed = true;
                _objects.Remove(go);
            }
            root.transform.SetParent(null, false);
        }

        static void DestroyComponent(Component component, bool wasActive)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (wasActive && behaviour._awoken && behaviour.enabled)
                {
                    behaviour.SendMessageToSelf("OnDisable");
                }
                if (behaviour._awoken)
                {
                    behaviour.SendMessageToSelf("OnDestroy");
                }
                StopCoroutines(behaviour);
            }
            component._destroyed = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        /// <summary>
        /// Any value is taken here, negative ones included, and Frame scales deltaTime by it. Unity
        /// rejects a timeScale outside 0 to 100.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction
    {
        /// <summary>
        /// A coroutine that yielded this waits while it is true.
        /// </summary>
        internal virtual bool keepWaiting => false;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        object _waitingFor;
        float _resumeAt;
        int _yieldFrame;
        bool _yieldedInEndOfFrame;
        internal bool _done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routines.Push(routine);
        }

        internal override bool keepWaiting => !_done;

        internal void Stop() => _done = true;

        internal bool CanResume(bool endOfFrame)
        {
            if (_done)
            {
                return false;
            }
            if (_waitingFor is WaitForEndOfFrame)
            {
                return endOfFrame && (_yieldFrame < Time.frameCount || !_yieldedInEndOfFrame);
            }
            if (endOfFrame || _yieldFrame >= Time.frameCount)
            {
                return false;
            }
            switch (_waitingFor)
            {
                case WaitForSeconds _:
                    return Time.time >= _resumeAt;
                case YieldInstruction instruction:
                    return !instruction.keepWaiting;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Runs the routine up to its next yield; a yielded IEnumerator runs inside it.
        /// </summary>
        internal void Step()
        {
            while (!_done)
            {
                if (_owner._destroyed)
                {
                    _done = true;
                    return;
                }
                var routine = _routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    _done = true;
                    return;
                }
                if (!moved)
                {
                    _routines.Pop();
                    _done = _routines.Count == 0;
                    continue;
                }
                if (routine.Current is IEnumerator nested)
                {
                    _routines.Push(nested);
                    continue;
                }
                _waitingFor = routine.Current;
                _yieldFrame = Time.frameCount;
                _yieldedInEndOfFrame = FrameLoop.inEndOfFrame;
                if (_waitingFor is WaitForSeconds wait)
                {
                    _resumeAt = Time.time + wait.seconds;
                }
                return;
            }
        }
    }
}
