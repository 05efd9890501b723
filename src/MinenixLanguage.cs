/*
 * Pairs a language id with its native name for display in lists through ToString.
 */
using System.Windows;

namespace FamilyPlanner
{
    public sealed class MinenixLanguage
    {
        public readonly string Id;
        private readonly string nativeName;

        public MinenixLanguage(string id, string nativeName)
        {
            Id = id;
            this.nativeName = nativeName;
        }

        public string DisplayName
        {
            // The "system" entry's label is fetched from localization on every read.
            get { return Id == "system" ? MinenixLocalization.T("settings.language.system") : nativeName; }
        }

        public override string ToString() { return DisplayName; }
    }
}
