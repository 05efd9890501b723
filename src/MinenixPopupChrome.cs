namespace FamilyPlanner
{
    internal enum ButtonRole
    {
        Secondary,
        Confirm,
        Danger,
        DangerConfirm,
        Ghost
    }
}
