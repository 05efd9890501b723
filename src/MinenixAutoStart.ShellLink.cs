using System.Runtime.InteropServices;

namespace FamilyPlanner
{
    internal static partial class MinenixAutoStart
    {
        // The shell's link object (CLSID_ShellLink), created as IShellLinkW for the Startup
        // folder shortcut.
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink
        {
        }
    }
}
