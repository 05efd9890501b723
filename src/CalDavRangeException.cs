using System;
using System.Windows;

namespace FamilyPlanner
{
    internal sealed class CalDavRangeException : InvalidOperationException
    {
        internal CalDavRangeException() : base(MinenixLocalization.T("caldav.rangeUnsupported")) { }
    }
}
