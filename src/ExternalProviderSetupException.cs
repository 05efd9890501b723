using System;

namespace FamilyPlanner
{
    /// <summary>
    /// A calendar service that cannot be used as built (no client id registered). Its message is
    /// meant for the user, as InvalidOperationException messages are.
    /// </summary>
    internal sealed class ExternalProviderSetupException : InvalidOperationException
    {
        internal ExternalProviderSetupException(string message) : base(message)
        {
        }
    }
}
