using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace FamilyPlanner
{
    /// <summary>
    /// The main window: the items from today on, one line each. Its size and place go back into
    /// the settings, which are saved when it closes.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        private readonly PlannerSettings settings;
        private readonly List<PlannerItem> items;
        private readonly ListBox list = new ListBox();

        internal MainWindow(PlannerSettings settings, List<PlannerItem> items)
        {
            this.settings = settings;
            this.items = items;
            Title = MinenixLocalization.T("app.name");
            Width = settings.Width;
            Height = settings.Height;
            if (settings.HasPosition)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.Left;
                Top = settings.Top;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Content = list;
            ShowItems();
            Closing += delegate { SaveSettings(); };
        }

        internal void ShowItems()
        {
            list.Items.Clear();
            string dateFormat = MinenixDateFormats.Detail(settings.DetailDateFormat);
            foreach (PlannerItem item in MinenixItemQuery.Filter(items, null, DateTime.Today, DateTime.MaxValue))
            {
                string when = item.Start.ToString(dateFormat, CultureInfo.InvariantCulture);
                if (!item.AllDay) when += " " + MinenixTimeRange.Text(item.Start.Hour * 60 + item.Start.Minute, settings.Use24HourTime);
                list.Items.Add(when + "  " + item.Title);
            }
        }

        private void SaveSettings()
        {
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            settings.Left = bounds.Left;
            settings.Top = bounds.Top;
            settings.Width = bounds.Width;
            settings.Height = bounds.Height;
            settings.HasPosition = true;
            try { Store.SaveSettings(settings); }
            catch (Exception ex) { ErrorLog.Write("Save settings on close", ex); }
        }
    }
}
