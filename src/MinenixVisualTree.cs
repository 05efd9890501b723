using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FamilyPlanner
{
    // Parent lookup that works for visuals, 3D visuals and content elements alike:
    // visuals use the visual tree, content elements their content or logical parent,
    // and anything else the logical tree.
    internal static class MinenixVisualTree
    {
        internal static DependencyObject ParentOf(DependencyObject node)
        {
            if (node == null) return null;
            // Visuals answer from the visual tree only. A visual with no visual parent gives null,
            // not a logical parent.
            if (node is Visual || node is Visual3D) return VisualTreeHelper.GetParent(node);
            ContentElement element = node as ContentElement;
            if (element != null) {
                // The content parent comes first, such as the element hosting a Run. The logical
                // Parent is only the fallback.
                DependencyObject parent = ContentOperations.GetParent(element);
                if (parent != null) return parent;
                FrameworkContentElement framework = element as FrameworkContentElement;
                return framework == null ? null : framework.Parent;
            }
            return LogicalTreeHelper.GetParent(node);
        }
    }
}
