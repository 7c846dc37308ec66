/*
 * Runs timer-driven UI animations: Run eases progress from 0 to 1 and passes it to a step
 * callback, or jumps straight to the end when system UI effects are off or the duration is not
 * positive. Tween uses Run to move one float toward a target and repaints its owner each frame.
 */
using System;
using System.Windows.Forms;

namespace MiveNix.Win7 {
    // Уважаем «Анимация окон» Windows — без неё всё применяется сразу.
    internal static class Motion {
        public const int Fast = 120, Normal = 200, Large = 280, Slow = 400;
        public const int StaggerStep = 30, StaggerMax = 10, Frame = 17;

        public static bool Enabled { get { return SystemInformation.UIEffectsEnabled; } }

        /// <summary>
        /// Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875, so most of the motion happens early.
        /// </summary>
        public static float Ease(float t) { return 1f - (1f - t) * (1f - t) * (1f - t); }

        // Step(progress 0..1). delay — таймер уже запущен, шагов нет до конца задержки.
        public static Timer Run(int ms, Action<float> step, Action done = null,
                int frame = Frame, int delay = 0) {
            // This path returns null, so the caller gets no timer to stop.
            if (!Enabled || ms <= 0) {
                try { step(1); } catch (ObjectDisposedException) { }
                if (done != null) done();
                return null;
            }
            // Interval is never below Frame, even if a smaller frame is passed.
            var t = new Timer { Interval = Math.Max(Frame, frame) };
            var start = DateTime.UtcNow.AddMilliseconds(delay);
            t.Tick += delegate {
                double elapsed = (DateTime.UtcNow - start).TotalMilliseconds;
                // Negative elapsed means the delay has not passed yet, so this tick does nothing.
                if (elapsed < 0) return;
                float p = (float)Math.Min(1, elapsed / ms);
                // If the step touches a disposed object, progress is forced to 1 so the timer
                // stops and done still runs.
                try { step(Ease(p)); } catch (ObjectDisposedException) { p = 1; }
                if (p < 1) return;
                t.Stop(); t.Dispose();
                if (done != null) done();
            };
            t.Start();
            // The first frame is drawn right away, even when a delay is set.
            step(0);
            return t;
        }

        // Поднимаемся по родителям до ближайшего ScrollHost и просим его показать target.
        public static void Reveal(Control target) {
            if (!Enabled) return;
            for (var a = target.Parent; a != null; a = a.Parent) {
                var host = a as ScrollHost;
                if (host != null) {
                    // The reveal is posted to the host's message loop, so the target may be
                    // disposed by the time it runs.
                    host.BeginInvoke(new Action(delegate {
                        if (!target.IsDisposed) host.Reveal(target); }));
                    return;
                }
            }
        }

        // Мягкий старт проигрывается на показе формы.
        public static void FadeIn(Form form, int ms = Normal) {
            if (!Enabled) return;
            form.Opacity = 0;
            // The form starts fully transparent and fades to 1 only once Shown fires.
            form.Shown += delegate {
                Run(ms, t => { if (!form.IsDisposed) form.Opacity = t; },
                    delegate { if (!form.IsDisposed) form.Opacity = 1; },
                    Frame, 0);
            };
        }
    }

    // Плавное к цели: цель меняется — дорисуем, стоит — ни кадра.
    internal sealed class Tween {
        readonly Control _owner;
        Timer _timer;

        public Tween(Control owner, float value = 0) {
            _owner = owner; Value = Target = value;
        }

        public float Value { get; private set; }
        public float Target { get; private set; }
        public bool Moving { get { return _timer != null; } }

        public void To(float target, int ms, bool animate = true, int frame = Motion.Frame) {
            Target = target;
            // Stops the previous animation so only one timer drives this Tween.
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            // Jumps straight to the target but still repaints.
            if (!animate || !_owner.IsHandleCreated || !_owner.Visible
                    || Math.Abs(Value - target) < 0.001f) {
                Value = target;
                _owner.Invalidate();
                return;
            }
            float from = Value;
            // Interpolates from the value at call time; done clears _timer so Moving becomes
            // false.
            _timer = Motion.Run(ms, t => { Value = from + (target - from) * t; if (!_owner.IsDisposed) _owner.Invalidate(); },
                delegate { _timer = null; }, frame, 0);
        }
    }
}
