using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FamilyPlanner
{
    /// <summary>
    /// One calendar row: a local item, the copy of a remote event, a subscription row or an
    /// expanded occurrence. Public fields, not properties: occurrences are copied through
    /// GetFields() and some callers pass fields by reference. Deserialization runs no field
    /// initializers; DateTime members that may hold their default are left out of the JSON,
    /// because the serializer cannot write DateTime.MinValue east of UTC.
    /// </summary>
    [DataContract]
    public sealed class PlannerItem
    {
        [DataMember] public string Id;
        [DataMember] public string Title;
        [DataMember] public string Notes;
        [DataMember(EmitDefaultValue = false)] public DateTime Start;
        [DataMember(EmitDefaultValue = false)] public DateTime End;
        [DataMember] public bool AllDay;
        [DataMember] public bool IsTodo;
        [DataMember] public bool Completed;
        [DataMember] public string Category;
        [DataMember] public bool Important;
        [DataMember] public string ImportantBackgroundColor;
        [DataMember] public string ImportantTextColor;
        [DataMember] public bool ShowDday;
        [DataMember(EmitDefaultValue = false)] public DateTime AnniversaryDate;
        [DataMember] public string AnniversaryType;
        [DataMember] public bool AnniversaryLunar;
        [DataMember] public bool AnniversaryRemoteCopy;
        [DataMember] public int AnniversaryRemoteYear;
        [DataMember] public string AnniversaryRemoteColor;
        [DataMember] public int ReminderMinutes;
        [DataMember] public bool ReminderConfigured;
        [DataMember(EmitDefaultValue = false)] public DateTime SnoozeUntil;
        [DataMember] public string RecurrenceFrequency;
        [DataMember] public string RecurrenceMode;
        [DataMember] public string RecurrenceDays;
        [DataMember] public int RecurrenceCount;
        [DataMember(EmitDefaultValue = false)] public DateTime RecurrenceUntil;
        [DataMember] public int RecurrenceInterval;
        [DataMember] public string SeriesId;
        [DataMember] public string RolloverMode;
        [DataMember] public bool AutoRollover;
        [DataMember] public string SubscriptionId;
        [DataMember] public string ExternalProvider;
        [DataMember] public string GoogleCalendarId;
        [DataMember] public string GoogleCalendarName;
        [DataMember] public string GoogleCalendarColor;
        [DataMember] public string GoogleEventId;
        [DataMember] public string GoogleRecurringEventId;
        [DataMember] public string GoogleEventType;
        [DataMember] public bool GoogleReadOnly;
        [DataMember] public bool GoogleTaskEvent;
        [DataMember] public bool PendingGoogleSync;
        [DataMember] public bool CreatedInMinenix;
        [DataMember] public bool MinenixManaged;
        [DataMember] public string RemoteETag;
        [DataMember] public string RemoteColorToken;
        [DataMember] public string RemoteCreateKey;
        [DataMember] public string RemoteRecurrenceRule;
        [DataMember] public bool RemoteRangeLocked;
        [DataMember] public IDictionary<string, string> RemoteMarks;
        [DataMember(EmitDefaultValue = false)] public DateTime SeriesRuleReadAt;

        /// <summary>An independent copy; RemoteMarks is the only mutable reference member.</summary>
        public PlannerItem Clone()
        {
            PlannerItem copy = (PlannerItem)MemberwiseClone();
            if (RemoteMarks != null) copy.RemoteMarks = new Dictionary<string, string>(RemoteMarks);
            return copy;
        }
    }
}
