using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FamilyPlanner
{
    /// <summary>Token endpoint reply; on failure error and error_description instead of tokens.</summary>
    [DataContract]
    internal class GoogleToken
    {
        [DataMember(Name = "access_token", EmitDefaultValue = false)] public string AccessToken;
        [DataMember(Name = "refresh_token", EmitDefaultValue = false)] public string RefreshToken;
        [DataMember(Name = "expires_in", EmitDefaultValue = false)] public int ExpiresIn;
        [DataMember(Name = "scope", EmitDefaultValue = false)] public string Scope;
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error;
        [DataMember(Name = "error_description", EmitDefaultValue = false)] public string ErrorDescription;
    }

    /// <summary>A page of the calendar list; NextPageToken is set only while pages remain.</summary>
    [DataContract]
    internal class GoogleCalendarPage
    {
        [DataMember(Name = "items", EmitDefaultValue = false)] public List<GoogleCalendarEntry> Items;
        [DataMember(Name = "nextPageToken", EmitDefaultValue = false)] public string NextPageToken;
    }

    /// <summary>A calendar list entry, also the shape of calendars/primary (id and summary).</summary>
    [DataContract]
    internal class GoogleCalendarEntry
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "summary", EmitDefaultValue = false)] public string Summary;
        [DataMember(Name = "summaryOverride", EmitDefaultValue = false)] public string SummaryOverride;
        [DataMember(Name = "backgroundColor", EmitDefaultValue = false)] public string BackgroundColor;
        [DataMember(Name = "accessRole", EmitDefaultValue = false)] public string AccessRole;
        [DataMember(Name = "primary", EmitDefaultValue = false)] public bool Primary;
        [DataMember(Name = "deleted", EmitDefaultValue = false)] public bool Deleted;
        [DataMember(Name = "defaultReminders", EmitDefaultValue = false)] public List<GoogleReminder> DefaultReminders;
    }

    [DataContract]
    internal class GoogleEventPage
    {
        [DataMember(Name = "items", EmitDefaultValue = false)] public List<GoogleEvent> Items;
        [DataMember(Name = "nextPageToken", EmitDefaultValue = false)] public string NextPageToken;
    }

    /// <summary>
    /// An event as read and written. Null members are left out, so a patch changes only what it
    /// carries; an empty Recurrence list removes the repeat.
    /// </summary>
    [DataContract]
    internal class GoogleEvent
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "status", EmitDefaultValue = false)] public string Status;
        [DataMember(Name = "summary", EmitDefaultValue = false)] public string Summary;
        [DataMember(Name = "description", EmitDefaultValue = false)] public string Description;
        [DataMember(Name = "start", EmitDefaultValue = false)] public GoogleEventTime Start;
        [DataMember(Name = "end", EmitDefaultValue = false)] public GoogleEventTime End;
        [DataMember(Name = "recurringEventId", EmitDefaultValue = false)] public string RecurringEventId;
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public List<string> Recurrence;
        [DataMember(Name = "colorId", EmitDefaultValue = false)] public string ColorId;
        [DataMember(Name = "eventType", EmitDefaultValue = false)] public string EventType;
        [DataMember(Name = "extendedProperties", EmitDefaultValue = false)] public GoogleExtendedProperties ExtendedProperties;
        [DataMember(Name = "reminders", EmitDefaultValue = false)] public GoogleReminders Reminders;
    }

    /// <summary>Date for all-day events (end exclusive), else dateTime with its offset.</summary>
    [DataContract]
    internal class GoogleEventTime
    {
        [DataMember(Name = "date", EmitDefaultValue = false)] public string Date;
        [DataMember(Name = "dateTime", EmitDefaultValue = false)] public string DateTime;
        [DataMember(Name = "timeZone", EmitDefaultValue = false)] public string TimeZone;
    }

    /// <summary>The planner's marks travel as private extended properties, one per key.</summary>
    [DataContract]
    internal class GoogleExtendedProperties
    {
        [DataMember(Name = "private", EmitDefaultValue = false)] public Dictionary<string, string> Private;
    }

    /// <summary>UseDefault is always written: false with no overrides turns reminders off.</summary>
    [DataContract]
    internal class GoogleReminders
    {
        [DataMember(Name = "useDefault")] public bool UseDefault;
        [DataMember(Name = "overrides", EmitDefaultValue = false)] public List<GoogleReminder> Overrides;
    }

    [DataContract]
    internal class GoogleReminder
    {
        [DataMember(Name = "method", EmitDefaultValue = false)] public string Method;
        [DataMember(Name = "minutes")] public int Minutes;
    }
}
