// Stand-in for DOTween (DG.Tweening): tweens that advance on the frame loop, linearly, over their
// duration after their delay, with loops, relative ends, callbacks, ids, links and sequences.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease
    {
        Linear,
        InSine,
        OutQuart,
    }

    public enum LoopType
    {
        Restart,
        Yoyo,
    }

    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal object target;
        internal object id;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType;
        internal bool isRelative;
        internal bool isIndependentUpdate;
        internal GameObject link;
        internal TweenCallback onStart;
        internal TweenCallback onComplete;
        internal TweenCallback onKill;
        internal bool isActive = true;
        internal bool isComplete;
        internal bool isInSequence;
        float _position;
        float _delayElapsed;
        bool _started;

        protected Tween(object target, float duration)
        {
            this.target = target;
            this.duration = duration;
            DOTween.Add(this);
        }

        internal float fullDuration => duration * loops;

        protected virtual void Begin()
        {
        }

        protected abstract void Evaluate(float ratio);

        internal void Advance(float deltaTime)
        {
            if (!isActive)
            {
                return;
            }
            if (!ReferenceEquals(link, null) && link == null)
            {
                Kill(false);
                return;
            }
            if (_delayElapsed < delay)
            {
                _delayElapsed += deltaTime;
                if (_delayElapsed < delay)
                {
                    return;
                }
                deltaTime = _delayElapsed - delay;
            }
            Goto(_position + deltaTime);
        }

        /// <summary>
        /// Moves to a position in time from the start, past the delay; completes at the end.
        /// </summary>
        internal void Goto(float position)
        {
            if (!isActive || isComplete)
            {
                return;
            }
            if (!_started)
            {
                _started = true;
                Begin();
                onStart?.Invoke();
            }
            _position = Math.Min(position, fullDuration);
            if (duration <= 0)
            {
                Evaluate(1f);
            }
            else
            {
                int loop = Math.Min((int)(_position / duration), loops - 1);
                float ratio = Mathf.Clamp01((_position - loop * duration) / duration);
                Evaluate(loopType == LoopType.Yoyo && loop % 2 == 1 ? 1f - ratio : ratio);
            }
            if (_position >= fullDuration)
            {
                isComplete = true;
                onComplete?.Invoke();
                Kill(false);
            }
        }

        internal void Kill(bool complete)
        {
            if (!isActive)
            {
                return;
            }
            if (complete)
            {
                Goto(fullDuration);
            }
            if (isActive)
            {
                isActive = false;
                onKill?.Invoke();
            }
        }

        public YieldInstruction WaitForCompletion() => new TweenCompletion(this);

        sealed class TweenCompletion : YieldInstruction
        {
            readonly Tween _tween;

            public TweenCompletion(Tween tween)
            {
                _tween = tween;
            }

            internal override bool keepWaiting => _tween.isActive && !_tween.isComplete;
        }
    }

    public class Tweener : Tween
    {
        readonly Func<bool, Action<float>> _begin;
        Action<float> _apply;

        /// <summary>
        /// begin reads the start value when the tween starts and, told whether the end is relative,
        /// returns what writes the value at a ratio of the way.
        /// </summary>
        internal Tweener(object target, float duration, Func<bool, Action<float>> begin) : base(target, duration)
        {
            _begin = begin;
        }

        protected override void Begin() => _apply = _begin(isRelative);

        protected override void Evaluate(float ratio) => _apply(ratio);

        internal static Tweener Float(object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return new Tweener(target, duration, relative =>
            {
                float start = getter();
                float end = relative ? start + endValue : endValue;
                return ratio => setter(Mathf.LerpUnclamped(start, end, ratio));
            });
        }

        internal static Tweener Vector(object target, Func<Vector3> getter, Action<Vector3> setter, Vector3 endValue, float duration)
        {
            return new Tweener(target, duration, relative =>
            {
                var start = getter();
                var end = relative ? start + endValue : endValue;
                return ratio => setter(Vector3.LerpUnclamped(start, end, ratio));
            });
        }

        internal static Tweener Alpha(object target, Func<Color> getter, Action<Color> setter, float endValue, float duration)
        {
            return Float(target, () => getter().a, alpha =>
            {
                var color = getter();
                color.a = alpha;
                setter(color);
            }, endValue, duration);
        }
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween, TweenCallback callback)> _items = new List<(float, Tween, TweenCallback)>();
        int _callbacksDone;

        internal Sequence() : base(null, 0f)
        {
        }

        public Sequence Append(Tween tween)
        {
            tween.isInSequence = true;
            _items.Add((duration, tween, null));
            duration += tween.delay + tween.fullDuration;
            return this;
        }

        public Sequence AppendCallback(TweenCallback callback)
        {
            _items.Add((duration, null, callback));
            return this;
        }

        public Sequence AppendInterval(float interval)
        {
            duration += interval;
            return this;
        }

        protected override void Evaluate(float ratio)
        {
            float position = ratio * duration;
            for (int i = 0; i < _items.Count; i++)
            {
                var (at, tween, callback) = _items[i];
                if (at > position)
                {
                    continue;
                }
                if (tween != null)
                {
                    if (position - at < tween.delay)
                    {
                        continue;
                    }
                    tween.Goto(position - at - tween.delay);
                }
                else if (i >= _callbacksDone)
                {
                    _callbacksDone = i + 1;
                    callback();
                }
            }
        }
    }

    public static class DOTween
    {
        static readonly List<Tween> _tweens = new List<Tween>();

        internal static void Add(Tween tween) => _tweens.Add(tween);

        /// <summary>
        /// Advances every running tween; called once a frame by the frame loop.
        /// </summary>
        internal static void UpdateTweens(float deltaTime, float unscaledDeltaTime)
        {
            foreach (var tween in _tweens.ToList())
            {
                if (!tween.isInSequence)
                {
                    tween.Advance(tween.isIndependentUpdate ? unscaledDeltaTime : deltaTime);
                }
            }
            _tweens.RemoveAll(t => !t.isActive);
        }

        internal static void KillAll()
        {
            _tweens.ForEach(t => t.isActive = false);
            _tweens.Clear();
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Tweener.Float(null, getter, setter, endValue, duration);
        }

        public static Sequence Sequence() => new Sequence();

        /// <summary>
        /// Kills the tweens whose target or id equals targetOrId; returns how many.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            var killed = _tweens.Where(t => t.isActive && (Equals(t.target, targetOrId) || Equals(t.id, targetOrId))).ToList();
            killed.ForEach(t => t.Kill(complete));
            return killed.Count;
        }

        /// <summary>
        /// Tweens are not pooled here.
        /// </summary>
        public static void SetTweensCapacity(int tweenersCapacity, int sequencesCapacity)
        {
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween => tween;

        public static T SetEase<T>(this T tween, AnimationCurve animationCurve) where T : Tween => tween;

        public static T SetId<T>(this T tween, object id) where T : Tween
        {
            tween.id = id;
            return tween;
        }

        public static T SetLink<T>(this T tween, GameObject gameObject) where T : Tween
        {
            tween.link = gameObject;
            return tween;
        }

        public static T SetDelay<T>(this T tween, float delay) where T : Tween
        {
            tween.delay = delay;
            return tween;
        }

        public static T SetLoops<T>(this T tween, int loops, LoopType loopType) where T : Tween
        {
            tween.loops = loops;
            tween.loopType = loopType;
            return tween;
        }

        public static T SetRelative<T>(this T tween, bool isRelative = true) where T : Tween
        {
            tween.isRelative = isRelative;
            return tween;
        }

        public static T SetUpdate<T>(this T tween, bool isIndependentUpdate) where T : Tween
        {
            tween.isIndependentUpdate = isIndependentUpdate;
            return tween;
        }

        public static T OnStart<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onStart = action;
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onComplete = action;
            return tween;
        }

        public static T OnKill<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onKill = action;
            return tween;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Vector(target, () => target.position, v => target.position = v, endValue, duration);
        }

        public static Tweener DOMoveY(this Transform target, float endValue, float duration)
        {
            return Tweener.Float(target, () => target.position.y, y => target.position = new Vector3(target.position.x, y, target.position.z), endValue, duration);
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            return Tweener.Float(target, () => target.localPosition.y, y => target.localPosition = new Vector3(target.localPosition.x, y, target.localPosition.z), endValue, duration);
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Vector(target, () => target.eulerAngles, v => target.eulerAngles = v, endValue, duration);
        }

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Vector(target, () => target.localEulerAngles, v => target.localEulerAngles = v, endValue, duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Vector(target, () => target.localScale, v => target.localScale = v, endValue, duration);
        }

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
        {
            return Tweener.Alpha(target, () => target.color, c => target.color = c, endValue, duration);
        }

        public static Tweener DOFade(this TMP_Text target, float endValue, float duration)
        {
            return Tweener.Alpha(target, () => target.color, c => target.color = c, endValue, duration);
        }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return Tweener.Float(target, () => target.alpha, a => target.alpha = a, endValue, duration);
        }

        public static Tweener DOFade(this AudioSource target, float endValue, float duration)
        {
            return Tweener.Float(target, () => target.volume, v => target.volume = v, endValue, duration);
        }
    }
}
