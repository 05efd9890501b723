/*
 * Replaces a TextBox's template with one Border that has rounded corners and hosts the text box's
 * editing ScrollViewer. Brushes the caller left unset are filled from MinenixPopupChrome.Skin
 * before the template is built.
 */
using System.Windows;
using System.Windows.Controls;

namespace FamilyPlanner
{
    internal static class UiRound
    {
        /// <summary>
        /// Gives a text box rounded corners. Background, border and padding are the caller's,
        /// set before the call; those left unset get the popup skin's field colours.
        /// </summary>
        internal static void StyleTextBox(TextBox box, double radius)
        {
            // As in SettingsWindow.StyleComboBox, only local values count as set. Style or
            // inherited colours are overwritten.
            if (box.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                box.Background = MinenixPopupChrome.Brush(MinenixPopupChrome.Skin.Field);
            if (box.ReadLocalValue(Control.BorderBrushProperty) == DependencyProperty.UnsetValue)
                box.BorderBrush = MinenixPopupChrome.Brush(MinenixPopupChrome.Skin.Edge);
            if (box.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                box.Foreground = MinenixPopupChrome.Brush(MinenixPopupChrome.Skin.InkTitle);
            // Runs after Foreground is settled, so the caret matches the caller's text colour or
            // the skin's.
            if (box.ReadLocalValue(TextBox.CaretBrushProperty) == DependencyProperty.UnsetValue)
                box.CaretBrush = box.Foreground;
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            // Unlike the combo field's fixed thickness of 1, this follows the box's own
            // BorderThickness and Padding.
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            // The radius is copied into the template as a fixed value. Changing it requires
            // calling this method again.
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            // The text box finds its editing surface by this name.
            FrameworkElementFactory host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
            // The host does not take focus, so focus stays on the TextBox itself.
            host.SetValue(UIElement.FocusableProperty, false);
            host.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
            border.AppendChild(host);
            box.Template = new ControlTemplate(typeof(TextBox)) { VisualTree = border };
        }
    }
}
