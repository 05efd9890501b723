/*
 * Plain data holders attached to planner UI elements, recording which item, date range, grid cell
 * or group a click or hover landed on.
 */
using System;
using System.Windows;

namespace FamilyPlanner {
    internal sealed class ItemHitTarget {
        public PlannerItem Item;
        public DateTime SegmentStart;
        public DateTime SegmentEnd;
        public FrameworkElement Element;
        public bool DetailCard;
    }

    internal sealed class DetailGroupHitTarget {
        public string GroupKey;
    }

    internal sealed class QuickEntryHitTarget {
        public DateTime Date;
        public FrameworkElement Cell;
    }

    internal sealed class TimeGridHitTarget {
        public DateTime Date;
        public FrameworkElement Cell;
        /// <summary>
        /// Row starts at -1, not 0, so an unassigned row differs from the first row.
        /// </summary>
        public int Row = -1;
        public int Span;
        public PlannerItem Item;
        public FrameworkElement TodoBox;
    }
}
