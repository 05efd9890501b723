/*
 * Replaces a ComboBox's template with one built in code. A Grid holds three parts in one cell: a
 * ToggleButton drawn as a rounded field with a chevron, a ContentPresenter that shows the current
 * selection, and a Popup holding the rounded item list. Both the toggle and the popup bind two-way
 * to IsDropDownOpen, so opening and closing stay in step with the box. Brushes the caller set
 * locally are kept, and unset ones come from MinenixPopupChrome.Skin as it is when the call is
 * made.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace FamilyPlanner
{
    /// <summary>
    /// The settings window itself is not part of this source; other windows use its combo box
    /// look.
    /// </summary>
    public class SettingsWindow : Window
    {
        /// <summary>
        /// The house combo look: a rounded field in the caller's Background and BorderBrush
        /// with a chevron, and a rounded drop-down list of at most maxDropDownHeight in the
        /// popup skin. flag and extra are accepted as the callers pass them and change nothing.
        /// </summary>
        internal static void StyleComboBox(ComboBox box, double maxDropDownHeight, bool flag = true, object extra = null)
        {
            // The skin is read once, so the list, border and hover brushes below are fixed for
            // this template. Call again to pick up a different skin.
            MinenixPopupPalette skin = MinenixPopupChrome.Skin;
            box.MaxDropDownHeight = maxDropDownHeight;
            // Only a local value counts as set. A colour that comes from a style or from
            // inheritance reads as unset and is overwritten by the skin brush.
            if (box.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                box.Background = MinenixPopupChrome.Brush(skin.Field);
            if (box.ReadLocalValue(Control.BorderBrushProperty) == DependencyProperty.UnsetValue)
                box.BorderBrush = MinenixPopupChrome.Brush(skin.Edge);
            if (box.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                box.Foreground = MinenixPopupChrome.Brush(skin.InkTitle);

            // The closed field: a toggle button drawn as the rounded box with a chevron.
            FrameworkElementFactory face = new FrameworkElementFactory(typeof(Border), "face");
            // Template bindings make the face follow the box's own Background, BorderBrush and
            // Foreground, including later changes to them.
            face.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            face.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            face.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            face.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            FrameworkElementFactory chevron = new FrameworkElementFactory(typeof(Path));
            chevron.SetValue(Path.DataProperty, Geometry.Parse("M0,0 L4,4 L8,0"));
            chevron.SetValue(Shape.StrokeProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            chevron.SetValue(Shape.StrokeThicknessProperty, 1.4);
            chevron.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            chevron.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            chevron.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            face.AppendChild(chevron);
            ControlTemplate toggleTemplate = new ControlTemplate(typeof(ToggleButton)) { VisualTree = face };
            // The setter reaches the Border through its factory name "face". Without the name, the
            // hover border brush would have no target.
            Trigger over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BorderBrushProperty, MinenixPopupChrome.Brush(skin.FieldHover), "face"));
            toggleTemplate.Triggers.Add(over);

            FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton));
            toggle.SetValue(Control.TemplateProperty, toggleTemplate);
            toggle.SetValue(Control.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            toggle.SetValue(Control.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            toggle.SetValue(Control.ForegroundProperty, new TemplateBindingExtension(Control.ForegroundProperty));
            // The toggle does not take focus, so keyboard focus and key handling stay on the combo
            // box.
            toggle.SetValue(UIElement.FocusableProperty, false);
            // With ClickMode.Press, the list opens on mouse down instead of waiting for release.
            toggle.SetValue(ButtonBase.ClickModeProperty, ClickMode.Press);
            // The two-way binding ties the checked state to IsDropDownOpen. Clicking opens the
            // list, and closing it by any route unchecks the toggle.
            toggle.SetBinding(ToggleButton.IsCheckedProperty, new Binding("IsDropDownOpen") { Mode = BindingMode.TwoWay, RelativeSource = RelativeSource.TemplatedParent });

            FrameworkElementFactory selection = new FrameworkElementFactory(typeof(ContentPresenter));
            selection.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
            selection.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemTemplateProperty));
            // Hits fall through to the toggle underneath, so clicking the text area also opens the
            // list.
            selection.SetValue(UIElement.IsHitTestVisibleProperty, false);
            // The right margin of 26 clears the chevron, which is 8 wide and sits 10 from the
            // right edge, leaving an 8-unit gap.
            selection.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 26, 0));
            selection.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));

            // The open list; the combo box finds its popup by this name.
            FrameworkElementFactory list = new FrameworkElementFactory(typeof(Border));
            list.SetValue(Border.BackgroundProperty, MinenixPopupChrome.Brush(skin.DropSurface));
            list.SetValue(Border.BorderBrushProperty, MinenixPopupChrome.Brush(skin.DropBorder));
            list.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            list.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            list.SetValue(Border.PaddingProperty, new Thickness(0, 4, 0, 4));
            list.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 0));
            // Binding MinWidth to the box's ActualWidth keeps the list at least as wide as the
            // closed field. Longer items can still widen it.
            list.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ActualWidth") { RelativeSource = RelativeSource.TemplatedParent });
            // Follows the MaxDropDownHeight set above. When the items need more height, the
            // ScrollViewer shows its scroll bar.
            list.SetValue(FrameworkElement.MaxHeightProperty, new TemplateBindingExtension(ComboBox.MaxDropDownHeightProperty));
            FrameworkElementFactory scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            FrameworkElementFactory items = new FrameworkElementFactory(typeof(ItemsPresenter));
            // Contained navigation keeps arrow keys cycling inside the list instead of moving
            // focus out of the popup.
            items.SetValue(KeyboardNavigation.DirectionalNavigationProperty, KeyboardNavigationMode.Contained);
            scroll.AppendChild(items);
            list.AppendChild(scroll);
            FrameworkElementFactory popup = new FrameworkElementFactory(typeof(Popup), "PART_Popup");
            // Transparency lets the rounded corners show what lies beneath them, and WPF only
            // plays the Fade animation when it is enabled.
            popup.SetValue(Popup.AllowsTransparencyProperty, true);
            popup.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
            popup.SetValue(Popup.PopupAnimationProperty, PopupAnimation.Fade);
            popup.SetValue(UIElement.FocusableProperty, false);
            // Bound two-way like the toggle, so a click outside that closes the popup also sets
            // IsDropDownOpen to false.
            popup.SetBinding(Popup.IsOpenProperty, new Binding("IsDropDownOpen") { Mode = BindingMode.TwoWay, RelativeSource = RelativeSource.TemplatedParent });
            popup.AppendChild(list);

            // All three children share one cell. The later ones draw above the earlier ones, so
            // the selection text sits on the toggle face.
            FrameworkElementFactory root = new FrameworkElementFactory(typeof(Grid));
            root.AppendChild(toggle);
            root.AppendChild(selection);
            root.AppendChild(popup);
            box.Template = new ControlTemplate(typeof(ComboBox)) { VisualTree = root };
        }
    }
}
