/*
 * Builds the main window entirely in code as a DockPanel holding a toolbar, the item list, a
 * status line and an ad slot. The window shares the items list and settings object it is given
 * with every other step, and redraws the list through ShowItems after an entry, a sync pass or a
 * reminder. Three DispatcherTimers run on the UI thread: sync, a 30-second reminder check, and ad
 * rotation. StartAsync must be called once the window is up to start the first two. Closing writes
 * position, items and settings; Closed ends the application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace FamilyPlanner
{
    /// <summary>
    /// The main window: the items still running today or to come (a repeating one at its next
    /// occurrence), one line each, with quick entry on a chosen date, the calendar accounts, sync
    /// (at start, every AutoSyncMinutes and on demand), reminders and, while ads are shown, the
    /// ad slot. Its size and place go back into the settings, which are saved when it closes.
    /// </summary>
    internal sealed class MainWindow : Window
    {
        /// <summary>
        /// RenderAd draws the creative at this same height, so it fills exactly the strip the
        /// DockPanel reserves.
        /// </summary>
        private const double AdHeight = 96;
        private readonly PlannerSettings settings;
        private readonly List<PlannerItem> items;
        private readonly ListBox list = new ListBox();
        /// <summary>
        /// Starts on today. AddOnDate falls back to today if the user clears the picker.
        /// </summary>
        private readonly DatePicker date = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(0, 0, 6, 0) };
        private readonly TextBlock status = new TextBlock { Margin = new Thickness(8, 4, 8, 4), TextWrapping = TextWrapping.Wrap };
        private readonly Border adHost = new Border { Height = AdHeight, Visibility = Visibility.Collapsed };
        /// <summary>
        /// Its interval is set in StartAsync from settings.AutoSyncMinutes, not here.
        /// </summary>
        private readonly DispatcherTimer syncTimer = new DispatcherTimer();
        private readonly DispatcherTimer reminderTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// RenderAd resets the interval each time to the time left until the next rotation
        /// boundary.
        /// </summary>
        private readonly DispatcherTimer adTimer = new DispatcherTimer();
        /// <summary>
        /// Set for the length of one SyncAsync pass. A timer tick, the ↻ button or an account
        /// change arriving meanwhile is dropped. All of them run on the dispatcher thread, so a
        /// plain bool is enough.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// True from the moment a ReminderWindow is shown until its callback runs. This stops the
        /// 30-second tick from stacking a second reminder over the first.
        /// </summary>
        private bool reminderOpen;

        internal MainWindow(PlannerSettings settings, List<PlannerItem> items)
        {
            this.settings = settings;
            this.items = items;
            Title = MinenixLocalization.T("app.name");
            Width = settings.Width;
            Height = settings.Height;
            // SaveSettings sets HasPosition on every close, so centring happens only until a first
            // close has stored a position.
            if (settings.HasPosition)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = settings.Left;
                Top = settings.Top;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            date.ToolTip = MinenixLocalization.T("main.pickDate");
            StackPanel bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8) };
            bar.Children.Add(date);
            bar.Children.Add(BarButton("+", MinenixLocalization.T("main.addOnDate"), delegate { AddOnDate(); }));
            bar.Children.Add(BarButton(MinenixLocalization.T("accounts.title"), MinenixLocalization.T("main.accountsTip"), delegate { OpenAccounts(); }));
            bar.Children.Add(BarButton("↻", MinenixLocalization.T("main.googleSyncTip"), async delegate { await SyncAsync(true); }));
            bar.Children.Add(BarButton(MinenixLocalization.T("main.exit"), MinenixLocalization.T("main.exit"), delegate { Close(); }));
            // The list is added last on purpose: the last child of a DockPanel fills the remaining
            // space. The list therefore gets whatever the bar, ad slot and status line leave.
            DockPanel root = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            // Both the ad slot and the status line dock to the bottom. The one added first sits
            // outermost, so the ad is the lowest strip and the status line sits just above it.
            DockPanel.SetDock(adHost, Dock.Bottom);
            DockPanel.SetDock(status, Dock.Bottom);
            root.Children.Add(bar);
            root.Children.Add(adHost);
            root.Children.Add(status);
            root.Children.Add(list);
            Content = root;
            // Clicks from any button inside the creative bubble up to this handler. It keeps
            // working after RenderAd replaces adHost.Child.
            adHost.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(OnAdClick));
            ShowItems();

            // SyncAsync catches every exception itself, so nothing escapes this async void Tick
            // handler.
            syncTimer.Tick += async delegate { await SyncAsync(false); };
            reminderTimer.Tick += delegate { CheckReminders(); };
            adTimer.Tick += delegate { RenderAd(); };
            Closing += delegate { SaveSettings(); };
            // Shutting down the application also closes reminder windows that have no owner and
            // are still open.
            Closed += delegate { Application.Current.Shutdown(); };
        }

        /// <summary>
        /// After the first render: reminders, a sync pass now and every AutoSyncMinutes, and,
        /// without holding those up, the ad-free check and the ad slot.
        /// </summary>
        internal async Task StartAsync()
        {
            reminderTimer.Start();
            // Started before the first sync and awaited only at the end. The store check and ad
            // fetch interleave with the sync instead of waiting behind it.
            Task ads = CheckEntitlementAsync();
            await SyncAsync(false);
            // The minimum of one minute covers a zero or negative setting. The timer starts only
            // after the first pass, so the first automatic tick comes a full interval after it.
            syncTimer.Interval = TimeSpan.FromMinutes(Math.Max(1, settings.AutoSyncMinutes));
            syncTimer.Start();
            await ads;
        }

        internal void ShowItems()
        {
            list.Items.Clear();
            string dateFormat = MinenixDateFormats.Detail(settings.DetailDateFormat);
            // Each item is first replaced by its occurrence as seen from today, then passed
            // through MinenixItemQuery.Filter with null and the whole DateTime range. Every line
            // shown is one entry of that result, in its order.
            foreach (PlannerItem item in MinenixItemQuery.Filter(items.Select(x => ReminderSchedule.Occurrence(x, DateTime.Today)), null, DateTime.MinValue, DateTime.MaxValue))
            {
                string when = item.Start.ToString(dateFormat, CultureInfo.InvariantCulture);
                // Passes minutes since midnight, e.g. 14:05 gives 14*60+5 = 845, for
                // MinenixTimeRange to format in 12- or 24-hour style. All-day items show only the
                // date.
                if (!item.AllDay) when += " " + MinenixTimeRange.Text(item.Start.Hour * 60 + item.Start.Minute, settings.Use24HourTime);
                list.Items.Add(when + "  " + item.Title);
            }
        }

        private static Button BarButton(string text, string tip, RoutedEventHandler click)
        {
            Button button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 0) };
            button.Click += click;
            return button;
        }

        private void Say(string text)
        {
            // Null clears the line rather than showing anything.
            status.Text = text ?? "";
        }

        // ---- quick entry ----------------------------------------------------

        private void AddOnDate()
        {
            // .Date drops any time part the picker might carry, so every new item lands on
            // midnight of the chosen day.
            DateTime day = (date.SelectedDate ?? DateTime.Today).Date;
            QuickEntryWindow entry = new QuickEntryWindow(day, MinenixLocalization.DateText("format.monthDayWeekday", day),
                QuickEntryItems.Targets(settings), settings.DefaultCalendarKey, settings.Use24HourTime, 420) { Owner = this };
            // Cancel, or closing the dialog, returns something other than true and adds nothing.
            if (entry.ShowDialog() != true) return;
            // Each title line becomes its own item on the chosen day, in the chosen target. The
            // change is only saved locally here; no calendar service is contacted.
            foreach (string line in entry.Titles) items.Add(QuickEntryItems.From(line, day, entry.TargetKey, settings, DateTime.Today));
            SaveItems();
            ShowItems();
        }

        private void SaveItems()
        {
            // A failed save is logged and shown in the status line but not retried. The in-memory
            // list keeps the change, and the next save writes it again.
            try { Store.Save(items); }
            catch (Exception ex) { ErrorLog.Write("Save items", ex); Say(MinenixLocalization.T("sync.saveFailed")); }
        }

        // ---- calendar accounts and sync ------------------------------------

        private void OpenAccounts()
        {
            // A new source is made on each open, so the account labels reflect the state at the
            // moment the window opens.
            ExternalCalendarSyncSource source = new ExternalCalendarSyncSource();
            // A service connected under an unknown account id still shows as connected.
            CalendarAccountsWindow accounts = new CalendarAccountsWindow(service =>
            {
                string account = source.AccountOf(service);
                // A service that is connected but has no stored account id gets the service name
                // as its label.
                return account == "" ? ExternalCalendar.ServiceName(service) : account;
            }) { Owner = this };
            // The window awaits this delegate and gets back whether the service ended in the
            // requested state.
            accounts.Change = (service, connect) => ChangeAccountAsync(service, connect, accounts);
            accounts.CancelConnect = delegate
            {
                // Only the two OAuth services are told to stop a pending sign-in. An id that ById
                // cannot resolve gives null and is skipped.
                foreach (ICalendarProvider provider in new[] { ExternalCalendar.Google, ExternalCalendar.Microsoft }.Select(ExternalCalendar.ById).Where(x => x != null))
                    provider.CancelConnect();
            };
            accounts.ShowDialog();
        }

        /// <summary>
        /// Connects through the provider (a CalDAV account is already saved by its login window),
        /// or signs out, then runs a pass. True when the service ends in the state asked for; a
        /// service's own message (InvalidOperationException) is shown over the accounts window.
        /// </summary>
        private async Task<bool> ChangeAccountAsync(string service, bool connect, Window accounts)
        {
            ICalendarProvider provider = ExternalCalendar.ById(service);
            if (provider == null) return false;
            try
            {
                // For a CalDAV kind with connect requested, nothing runs here, because its login
                // window has already stored the account. The pass below then picks it up.
                if (!connect) provider.Disconnect();
                else if (!CalDavAccounts.IsKind(service)) await provider.ConnectAsync();
            }
            catch (InvalidOperationException ex)
            {
                // Only InvalidOperationException is caught and shown here; any other exception
                // type goes back to the accounts window's caller.
                ErrorLog.Write("Change calendar account", ex);
                new NoticeWindow(ex.Message, true) { Owner = accounts }.ShowDialog();
                return false;
            }
            // Runs after a sign-out as well as a connect. If a pass is already running it returns
            // at once, and the check below reads the provider directly anyway.
            await SyncAsync(false);
            // Compares with the request: true after a sign-in only if IsConnected is now true, and
            // after a sign-out only if it is now false.
            return provider.IsConnected == connect;
        }

        /// <summary>One pass at a time; shown tells "done" as well as warnings.</summary>
        private async Task SyncAsync(bool shown)
        {
            // A call made while a pass runs is dropped, not queued. A manual ↻ pressed then shows
            // nothing.
            if (syncing) return;
            syncing = true;
            try
            {
                // The callback lets CalendarSyncRun redraw the list partway through a run. It does
                // no async work, hence the completed task.
                CalendarSyncRun run = await CalendarSyncRun.RunAsync(items, settings, delegate { ShowItems(); return Task.CompletedTask; });
                // Automatic passes stay silent unless there is a warning. A manual pass (shown
                // true) always writes either the warning or the done message.
                if (run.Warning != null || shown) Say(run.Warning ?? MinenixLocalization.T("main.syncDone"));
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Sync", ex);
                // A pass that knows which service failed puts its id in Data under this key.
                // Without it, only a general login-again or retry hint can be given.
                string service = ex.Data["MinenixFailedService"] as string;
                if (service == null) Say(MinenixLocalization.T(CalendarSyncRun.IsAuthenticationError(ex) ? "main.cellLoginAgain" : "main.cellRetry"));
                else Say(MinenixLocalization.F(CalendarSyncRun.IsAuthenticationError(ex) ? "caldav.syncAuthFailed" : "caldav.syncFailed", ExternalCalendar.ServiceName(service)));
            }
            finally
            {
                syncing = false;
                // The list is redrawn even after a failure, because the pass may have changed
                // items before it threw.
                ShowItems();
            }
        }

        // ---- reminders -----------------------------------------------------

        private void CheckReminders()
        {
            // While a reminder window is open, further ticks do nothing, so no item is offered
            // twice at once.
            if (reminderOpen) return;
            DateTime now = DateTime.Now;
            // The time is taken once here. Complete later gets both this time and the time the
            // user answered.
            List<PlannerItem> due = ReminderSchedule.Due(items, settings, now);
            if (due.Count == 0) return;
            reminderOpen = true;
            // "screen" places the reminder against the desktop work area; any other setting uses
            // the main window's current bounds.
            Rect target = settings.ReminderPosition == "screen" ? SystemParameters.WorkArea : new Rect(Left, Top, ActualWidth, ActualHeight);
            new ReminderWindow(due, minutes =>
            {
                // Runs when the reminder window reports the user's choice. Only then is the next
                // reminder allowed, and the changed items saved.
                ReminderSchedule.Complete(due, minutes, now, DateTime.Now);
                reminderOpen = false;
                SaveItems();
            }, target).Show();
        }

        // ---- entitlement and ads -------------------------------------------

        private async Task CheckEntitlementAsync()
        {
            // The store check comes first so Refresh sees its result. Settings are written only
            // when Refresh reports a change.
            await MinenixStoreAddOn.CheckAsync();
            if (MinenixEntitlements.Refresh(settings)) TrySaveSettings();
            // An ad-free entitlement stops rotation and collapses the slot, which gives its height
            // back to the list.
            if (!MinenixEntitlements.ShowsAds)
            {
                adTimer.Stop();
                adHost.Child = null;
                adHost.Visibility = Visibility.Collapsed;
                return;
            }
            // A cached creative is shown at once. If the network refresh returns true, the slot is
            // drawn again with the new feed.
            MinenixAdFeed.UseCachedIfAny();
            adHost.Visibility = Visibility.Visible;
            RenderAd();
            if (await MinenixAdFeed.RefreshAsync(false)) RenderAd();
        }

        /// <summary>Creatives rotate each minute, so the slot is drawn again at the next one.</summary>
        private void RenderAd()
        {
            IReadOnlyDictionary<string, string> theme = MinenixThemePalette.For(MinenixPopupChrome.Skin.IsDark ? "dark" : "classic");
            // Before first layout the slot's ActualWidth is 0, so the window's width is used
            // instead. Theme roles missing from the palette are drawn transparent rather than
            // failing.
            adHost.Child = MinenixAdSlot.Render(new MinenixAdSurface
            {
                Width = adHost.ActualWidth > 0 ? adHost.ActualWidth : ActualWidth,
                Height = AdHeight,
                IsDevelopmentBuild = MinenixEntitlements.IsDevelopmentBuild,
                Theme = role => theme.ContainsKey(role) ? MinenixPopupChrome.Brush(theme[role]) : Brushes.Transparent,
                Scale = size => size
            });
            DateTime now = DateTime.Now;
            adTimer.Stop();
            // The timer fires at the next boundary, not a fixed period later. For example, at
            // 10:00:42 with a boundary at 10:01:00, the next draw comes after 18 seconds.
            adTimer.Interval = MinenixAdRotation.NextBoundary(now) - now;
            adTimer.Start();
        }

        private async void OnAdClick(object sender, RoutedEventArgs e)
        {
            // Only clicks on elements whose Tag MinenixAdSlot recognises as a call to action are
            // handled; every other click passes on.
            object tag = e.OriginalSource is FrameworkElement ? ((FrameworkElement)e.OriginalSource).Tag : null;
            if (!MinenixAdSlot.IsCta(tag)) return;
            e.Handled = true;
            string link = MinenixAdSlot.LinkOf(tag);
            // A CTA with a link opens it in the default handler. A failure to start it is only
            // logged.
            if (link != null)
            {
                try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
                catch (Exception ex) { ErrorLog.Write("Open ad link", ex); }
                return;
            }
            // A CTA without a link counts only if it is the remove-ads action.
            if ((string)tag != MinenixAdSlot.RemoveAdsAction) return;
            MinenixStorePurchaseOutcome outcome = await MinenixStoreAddOn.PurchaseAsync(this);
            // Purchased and AlreadyOwned both re-run the entitlement check, which hides the slot
            // once ads are off. Any outcome not named here shows nothing.
            if (outcome == MinenixStorePurchaseOutcome.Purchased || outcome == MinenixStorePurchaseOutcome.AlreadyOwned) await CheckEntitlementAsync();
            else if (outcome == MinenixStorePurchaseOutcome.NotAvailable) new NoticeWindow(MinenixLocalization.T("license.storeUnavailable"), false) { Owner = this }.ShowDialog();
            else if (outcome == MinenixStorePurchaseOutcome.Failed) new NoticeWindow(MinenixLocalization.T("license.storeFailed"), true) { Owner = this }.ShowDialog();
        }

        // ---- settings ------------------------------------------------------

        private void SaveSettings()
        {
            // When the window is maximised or minimised, RestoreBounds gives its normal-state
            // rectangle. The stored size is then the restorable one, not the full screen.
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            settings.Left = bounds.Left;
            settings.Top = bounds.Top;
            settings.Width = bounds.Width;
            settings.Height = bounds.Height;
            settings.HasPosition = true;
            // Items are written on close as well, so changes whose earlier save failed get another
            // try.
            SaveItems();
            TrySaveSettings();
        }

        private void TrySaveSettings()
        {
            try { Store.SaveSettings(settings); }
            catch (Exception ex) { ErrorLog.Write("Save settings", ex); }
        }
    }
}
