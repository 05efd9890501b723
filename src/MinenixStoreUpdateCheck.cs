/*
 * Carries an availability flag and version text for a Store update check.
 */
namespace FamilyPlanner
{
    public sealed class MinenixStoreUpdateCheck
    {
        public bool Available;
        public string VersionText;
    }
}
