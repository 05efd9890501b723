/*
 * Run stops any X animation already on the transform and snaps it back to 0, then, only when the
 * caption overflows by more than 2 pixels, slides it left by the overflow and back, forever, after
 * a 1-second delay.
 */
#nullable disable
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace FamilyPlanner {
    /// <summary>Slow shift-then-return marquee for an ellipsized caption that
    /// does not fit.</summary>
    internal static class MinenixMarquee {
        public static void Run(TranslateTransform shift, double overflow) {
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = 0;
            if (overflow <= 2) return;
            // Each leg lasts overflow/18 seconds but at least 3; an overflow of 90 gives 5 seconds
            // each way.
            var motion = new DoubleAnimation(0, -overflow, TimeSpan.FromSeconds(
                System.Math.Max(3, overflow / 18)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(1)
            };
            Timeline.SetDesiredFrameRate(motion, 30);
            shift.BeginAnimation(TranslateTransform.XProperty, motion);
        }
    }
}
