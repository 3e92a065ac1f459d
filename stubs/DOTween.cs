// Replacement for DOTween: float tweens run by the frame loop.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public class Tweener
    {
        internal Func<float> getter;
        internal Action<float> setter;
        internal float from, to, duration, elapsed;
        bool started;
        Action onStart, onComplete;

        public Tweener OnStart(Action action) { onStart = action; return this; }
        public Tweener OnComplete(Action action) { onComplete = action; return this; }

        internal bool Step(float deltaTime)
        {
            if (!started) { started = true; from = getter(); onStart?.Invoke(); }
            elapsed = Math.Min(elapsed + deltaTime, duration);
            setter(duration > 0 ? from + (to - from) * elapsed / duration : to);
            if (elapsed < duration) return false;
            onComplete?.Invoke();
            return true;
        }
    }

    public static class DOTween
    {
        static readonly List<Tweener> tweens = new List<Tweener>();

        public static Tweener To(Func<float> getter, Action<float> setter, float endValue, float duration)
        {
            if (GameObject.Find("[DOTween]") == null) new GameObject("[DOTween]").AddComponent<Runner>();
            var t = new Tweener { getter = getter, setter = setter, to = endValue, duration = duration };
            tweens.Add(t);
            return t;
        }

        class Runner : MonoBehaviour
        {
            void Update()
            {
                foreach (var t in tweens.ToArray())
                    if (t.Step(Time.deltaTime)) tweens.Remove(t);
            }
        }
    }
}
