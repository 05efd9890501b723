/*
 * Builds two modal yes/no dialogs and a helper that removes leftover KBO data from a folder. The
 * two windows are assembled in code from shared popup-chrome helpers: a header, a wrapped text
 * body and a two-column row of buttons. Each button sets DialogResult, so callers show the window
 * with ShowDialog and read true or false. LegacyKboFiles.Remove deletes a key file, matching cache
 * files and a logo folder under a given root, and returns how many of those it removed.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Documents;

namespace FamilyPlanner
{
    public sealed class GoogleTasksWarningWindow : Window
    {
        public GoogleTasksWarningWindow()
        {
            Title=MinenixLocalization.T("tasks.title");
            Width=470;
            // Width stays fixed at 470, and height grows to fit however many lines the wrapped
            // text needs.
            SizeToContent=SizeToContent.Height;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;
            // WPF only allows AllowsTransparency when WindowStyle is None, and the transparent
            // background leaves only the Shell content visible.
            WindowStyle=WindowStyle.None;
            AllowsTransparency=true;
            Background=Brushes.Transparent;
            ResizeMode=ResizeMode.NoResize;
            var panel=new StackPanel{Margin=new Thickness(24,18,24,20)};
            var header=new DockPanel{Margin=new Thickness(0,0,0,12)};
            // The close button is added before the heading because a DockPanel stretches its last
            // child over the remaining space, which leaves the button at the right edge.
            var close=MinenixPopupChrome.CloseButton(this);
            DockPanel.SetDock(close,Dock.Right);
            header.Children.Add(close);
            header.Children.Add(new TextBlock{Text=MinenixLocalization.T("tasks.heading"),FontSize=20,FontWeight=FontWeights.Bold,Foreground=MinenixPopupChrome.Brush(MinenixPopupChrome.DangerInkColor),VerticalAlignment=VerticalAlignment.Center});
            // With WindowStyle.None there is no system title bar, so the header is the part handed
            // to EnableDrag.
            MinenixPopupChrome.EnableDrag(this,header);
            panel.Children.Add(header);
            panel.Children.Add(new Border{Background=MinenixPopupChrome.Brush(MinenixPopupChrome.DangerSurfaceColor),BorderBrush=MinenixPopupChrome.Brush(MinenixPopupChrome.DangerSurfaceColor),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(14,11,14,11),Child=new TextBlock{Text=MinenixLocalization.T("tasks.summary"),Foreground=MinenixPopupChrome.Brush(MinenixPopupChrome.DangerInkColor),FontWeight=FontWeights.Bold,TextWrapping=TextWrapping.Wrap}});
            var body=new TextBlock{Margin=new Thickness(2,13,2,16),FontSize=13,Foreground=MinenixPopupChrome.Brush(MinenixPopupChrome.InkBodyColor),TextWrapping=TextWrapping.Wrap,LineHeight=22,Text=MinenixText.Words(MinenixLocalization.T("tasks.details"))};
            panel.Children.Add(body);
            // Two default star columns split the width evenly, and the buttons' inner 5-pixel
            // margins leave a 10-pixel gap between them.
            var actions=new Grid(); actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            // Setting DialogResult closes a window opened with ShowDialog, but it throws if the
            // window was opened with Show.
            var no=MinenixPopupChrome.RoleButton(MinenixLocalization.T("tasks.cancel"),ButtonRole.Secondary,double.NaN,40); no.Margin=new Thickness(0,0,5,0); no.Click+=delegate{DialogResult=false;}; actions.Children.Add(no);
            var yes=MinenixPopupChrome.RoleButton(MinenixLocalization.T("tasks.accept"),ButtonRole.Confirm,double.NaN,40); yes.Margin=new Thickness(5,0,0,0); yes.Click+=delegate{DialogResult=true;}; Grid.SetColumn(yes,1); actions.Children.Add(yes);
            panel.Children.Add(actions);
            Content=MinenixPopupChrome.Shell(panel);
        }
    }
    internal static class LegacyKboFiles
    {
        internal const string KeyFile="kbo-api-key.dat"; internal const string LogoFolder="kbo-team-logos";
        /// <summary>
        /// Accepts exactly six digits and the .json suffix, ignoring case:
        /// "sports-kbo-parse-123456.json" matches, while "sports-kbo-parse-12345.json" does not.
        /// </summary>
        static readonly Regex CacheName=new Regex(@"^sports-kbo-parse-\d{6}\.json$",RegexOptions.IgnoreCase);
        internal static int Remove(string root)
        {
            // A blank or missing root means nothing to remove, so the result is 0.
            if(string.IsNullOrWhiteSpace(root)||!Directory.Exists(root)) return 0;
            int n=0;
            // A single try block covers all three steps, so the first failure skips the rest. The
            // error is logged instead of thrown, and n counts only what was deleted before it.
            try
            {
                // Each removed item adds one: the key file, each cache file, and the logo folder
                // as a whole. For example, a key, two caches and the folder give 4.
                var key=Path.Combine(root,KeyFile); if(File.Exists(key)){File.Delete(key);n++;}
                // The wildcard only narrows the listing, and the regex confirms the exact name
                // before any file is deleted.
                foreach(var f in Directory.GetFiles(root,"sports-kbo-parse-*",SearchOption.TopDirectoryOnly)) if(CacheName.IsMatch(Path.GetFileName(f))){File.Delete(f);n++;}
                // The recursive delete removes the folder together with everything inside it.
                var logos=Path.Combine(root,LogoFolder); if(Directory.Exists(logos)){Directory.Delete(logos,true);n++;}
            }catch(Exception ex){ErrorLog.Write("Remove legacy KBO files",ex);}
            return n;
        }
    }

    /// <summary>
    /// The caller's title and message appear in the body, while the window's own Title is always
    /// the fixed localized string.
    /// </summary>
    internal sealed class LocalDeleteConfirmWindow:Window
    {
        /// <summary>
        /// Parses a color string on every call, and ColorConverter throws if the string is not a
        /// valid color.
        /// </summary>
        static Brush Brush(string hex){return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));}
        public LocalDeleteConfirmWindow(string title,string message)
        {
            Title=MinenixLocalization.T("delete.confirmTitle"); Width=390; SizeToContent=SizeToContent.Height; WindowStartupLocation=WindowStartupLocation.CenterOwner; WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;ResizeMode=ResizeMode.NoResize;
            var panel=new StackPanel{Margin=MinenixPopupChrome.HeaderBodyMargin};
            panel.Children.Add(MinenixPopupChrome.Header(this,MinenixLocalization.T("delete.confirmHeader"),MinenixPopupChrome.DangerInkColor));
            panel.Children.Add(new TextBlock{Text=MinenixText.Words(title),FontSize=16,FontWeight=FontWeights.Bold,Foreground=Brush(MinenixPopupChrome.DangerInkColor),TextWrapping=TextWrapping.Wrap});
            panel.Children.Add(new TextBlock{Text=MinenixText.Words(message),Foreground=Brush(MinenixPopupChrome.InkMutedColor),Margin=new Thickness(0,7,0,18),TextWrapping=TextWrapping.Wrap});
            var actions=new Grid(); actions.ColumnDefinitions.Add(new ColumnDefinition()); actions.ColumnDefinitions.Add(new ColumnDefinition());
            var no=MinenixPopupChrome.RoleButton(MinenixLocalization.T("delete.cancel"),ButtonRole.Secondary,double.NaN,40); no.Margin=new Thickness(0,0,5,0);
            no.Click+=delegate{DialogResult=false;}; actions.Children.Add(no);
            var yes=MinenixPopupChrome.RoleButton(MinenixLocalization.T("delete.remove"),ButtonRole.DangerConfirm,double.NaN,40); yes.Margin=new Thickness(5,0,0,0); yes.Click+=delegate{DialogResult=true;}; Grid.SetColumn(yes,1); actions.Children.Add(yes);
            panel.Children.Add(actions);
            Content=MinenixPopupChrome.Shell(panel);
        }
    }
}
