using System;

namespace FamilyPlanner
{
    // What a click on the quick-view window means. Kept free of WPF and native calls so the rule
    // itself can be tested on its own.
    internal static class QuickViewPolicy
    {
        // What one click does, from the states the window is in when the action starts.
        //  - positionLocked: the window's position is locked; the click leaves the lock.
        //  - hidden: the window is not shown; it is shown and moved into place.
        //  - inFront: the window is up but not the one in use; it is only raised.
        //  - afterMoveHides: otherwise the window is hidden away or locked back in place.
        public static QuickViewStep Next(bool positionLocked, bool hidden, bool inFront, bool afterMoveHides)
        {
            // The order of these checks is the rule. A lock wins over everything, then hidden,
            // then not in front.
            if (positionLocked) return QuickViewStep.LeaveLock;
            if (hidden) return QuickViewStep.ShowAndMove;
            if (!inFront) return QuickViewStep.RaiseOnly;
            return afterMoveHides ? QuickViewStep.HideAway : QuickViewStep.LockBack;
        }

        // Whether a window counts as the one the user is using: it is active, or it stopped being
        // the front window less than the grace period ago. Inputs are taken rather than read, so
        // the rule can be checked without the clock.
        public static bool InFront(bool active, DateTime leftFrontAt, DateTime now, TimeSpan grace)
        {
            if (active) return true;
            // An unset leave time means the window never left the front, so it does not count.
            if (leftFrontAt == default(DateTime)) return false;
            TimeSpan since = now - leftFrontAt;
            // A leave time in the future gives a negative span, which counts as not in front. The
            // grace period is exclusive, so exactly grace is already too late.
            return since >= TimeSpan.Zero && since < grace;
        }

        // How long such a window still counts as in front: the double-click time plus 250 ms,
        // but never less than 700 ms.
        public static TimeSpan GraceFor(int doubleClickMilliseconds)
        {
            // A double-click time of 500 gives 750 ms. A double-click time of 300 gives 550 ms,
            // which is raised to 700.
            int ms = doubleClickMilliseconds + 250;
            return TimeSpan.FromMilliseconds(ms < 700 ? 700 : ms);
        }
    }

    internal enum QuickViewStep
    {
        LeaveLock,
        ShowAndMove,
        RaiseOnly,
        HideAway,
        LockBack
    }
}
