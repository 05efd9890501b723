/*
 * Builds a full-width, 34-pixel-high login button. Its content is a centered horizontal row with a
 * logo followed by the label. The look comes from a template built in code: a rounded Border
 * around a ContentPresenter. Create takes the filled or outlined colors from whether the service
 * key is "naver", gets every other logo from ServiceMarks, and attaches the caller's click
 * handler. Paint turns each hex color into a frozen brush.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FamilyPlanner
{
    // 로그인 화면의 서비스 연결 버튼을 만든다 — 서비스 로고(ServiceMarks) + 서비스명 한 줄이다.
    // Custom 버튼이라 접근성 이름과 AutomationId를 직접 단다. Naver는 초록(#009C46) 바탕에
    // 흰 N이고, 나머지는 흰 바탕 + 옅은 회색 테두리 버튼이다.
    internal static class ServiceConnectButton
    {
        internal static Button Create(string service, string text, RoutedEventHandler click)
        {
            // The comparison is case-sensitive, so only the exact lowercase key gets the filled
            // style.
            bool bold = service == "naver";
            FrameworkElement logo;
            if (bold)
            {
                // Naver는 초록 버튼 위에 흰 N만 얹는다.
                logo = new Path
                {
                    Data = Geometry.Parse("M0,8.4 L0,0 L2.5,0 L5.2,4.2 L5.2,0 L7.6,0 L7.6,8.4 L5.1,8.4 L2.4,4.2 L2.4,8.4 Z"),
                    Fill = Brushes.White,
                    Width = 7.6,
                    Height = 8.4,
                    Stretch = Stretch.Fill
                };
            }
            else
            {
                // Other keys get the light-theme mark at 18 pixels; an unknown key yields an empty
                // 18x18 Border, so the label keeps the same indent.
                logo = ServiceMarks.Mark(service, false, 18);
            }
            // The 10-pixel right margin is the only gap between logo and label.
            logo.Margin = new Thickness(0, 0, 10, 0);
            logo.VerticalAlignment = VerticalAlignment.Center;
            TextBlock label = new TextBlock
            {
                Text = text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Paint(bold ? "#FFFFFF" : "#1D1D1F"),
            };
            StackPanel panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            panel.Children.Add(logo);
            panel.Children.Add(label);
            Button button = new Button
            {
                Content = panel,
                Height = 34,
                Padding = new Thickness(12, 0, 12, 0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = Paint(bold ? "#009C46" : "#FFFFFF"),
                BorderBrush = Paint(bold ? "#009C46" : "#C7C7CC")
            };
            // The replacement template holds only a Border and a ContentPresenter, so nothing else
            // is drawn. The 1-pixel border and 6-pixel corners are fixed, while the fill and
            // border color follow the button's own Background and BorderBrush through template
            // bindings.
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Padding is applied as the presenter's margin, so the 12-pixel side padding set above
            // reaches the content only through this binding.
            presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            borderFactory.AppendChild(presenter);
            button.Template = new ControlTemplate(typeof(Button)) { VisualTree = borderFactory };
            // UI 자동화가 서비스별 연결 버튼을 찾을 수 있도록 AutomationId와 이름을 단다.
            AutomationProperties.SetAutomationId(button, "MinenixButton:" + service + "-connect");
            // The accessible name is the visible label text. The AutomationId ends in the service
            // key plus "-connect", so "google" yields an id ending in "google-connect".
            AutomationProperties.SetName(button, text);
            button.Click += click;
            return button;
        }

        private static SolidColorBrush Paint(string hex)
        {
            // ConvertFromString accepts the "#RRGGBB" strings passed here; freezing makes the
            // brush read-only so it can be shared without change tracking.
            SolidColorBrush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
