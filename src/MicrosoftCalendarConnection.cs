/*
 * Declares the data-contract shapes for the calendar service's JSON. They cover a token reply, the
 * signed-in user, and paged lists of calendars, events and categories, plus a separate write shape
 * for creating or changing an event. The read and write event shapes share the body, date-time and
 * recurrence types, so a recurrence read from one event can be sent back unchanged. Every member
 * uses EmitDefaultValue = false. On output, a null or default value leaves that JSON member out
 * entirely; on input, a missing member leaves the field at its default.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace FamilyPlanner
{
    /// <summary>
    /// Holds either the issued tokens or, when the reply carries them, Error and ErrorDescription;
    /// checking Error for null tells the two cases apart.
    /// </summary>
    [DataContract]
    internal class MicrosoftToken
    {
        [DataMember(Name = "access_token", EmitDefaultValue = false)] public string AccessToken;
        [DataMember(Name = "refresh_token", EmitDefaultValue = false)] public string RefreshToken;
        [DataMember(Name = "id_token", EmitDefaultValue = false)] public string IdToken;
        /// <summary>
        /// Lifetime in seconds, as OAuth token replies give it; stays 0 when the reply has no
        /// expires_in member.
        /// </summary>
        [DataMember(Name = "expires_in", EmitDefaultValue = false)] public int ExpiresIn;
        [DataMember(Name = "scope", EmitDefaultValue = false)] public string Scope;
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error;
        [DataMember(Name = "error_description", EmitDefaultValue = false)] public string ErrorDescription;
    }

    [DataContract]
    internal class MicrosoftUser
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        /// <summary>
        /// Stays null when the reply omits mail, so UserPrincipalName is the other address-like
        /// value this shape can offer.
        /// </summary>
        [DataMember(Name = "mail", EmitDefaultValue = false)] public string Mail;
        [DataMember(Name = "userPrincipalName", EmitDefaultValue = false)] public string UserPrincipalName;
    }

    [DataContract]
    internal class MicrosoftCalendarPage
    {
        [DataMember(Name = "value", EmitDefaultValue = false)] public List<MicrosoftCalendarEntry> Value;
        [DataMember(Name = "@odata.nextLink", EmitDefaultValue = false)] public string NextLink;
    }

    [DataContract]
    internal class MicrosoftCalendarEntry
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "name", EmitDefaultValue = false)] public string Name;
        [DataMember(Name = "color", EmitDefaultValue = false)] public string Color;
        [DataMember(Name = "hexColor", EmitDefaultValue = false)] public string HexColor;
        /// <summary>
        /// Plain bool, so a reply that omits the member reads as false, the same as an explicit
        /// false.
        /// </summary>
        [DataMember(Name = "isDefaultCalendar", EmitDefaultValue = false)] public bool IsDefaultCalendar;
        [DataMember(Name = "canEdit", EmitDefaultValue = false)] public bool CanEdit;
    }

    [DataContract]
    internal class MicrosoftEventPage
    {
        [DataMember(Name = "value", EmitDefaultValue = false)] public List<MicrosoftEvent> Value;
        [DataMember(Name = "@odata.nextLink", EmitDefaultValue = false)] public string NextLink;
    }

    /// <summary>
    /// Read-side event shape. Its flags and reminder minutes are plain bool and int, so a member
    /// missing from the reply reads as false or 0. For example, an event with no
    /// reminderMinutesBeforeStart looks the same as one whose reminder is set to 0 minutes.
    /// </summary>
    [DataContract]
    internal class MicrosoftEvent
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "subject", EmitDefaultValue = false)] public string Subject;
        [DataMember(Name = "body", EmitDefaultValue = false)] public MicrosoftBody Body;
        [DataMember(Name = "start", EmitDefaultValue = false)] public MicrosoftDateTime Start;
        [DataMember(Name = "end", EmitDefaultValue = false)] public MicrosoftDateTime End;
        [DataMember(Name = "isAllDay", EmitDefaultValue = false)] public bool IsAllDay;
        [DataMember(Name = "isCancelled", EmitDefaultValue = false)] public bool IsCancelled;
        [DataMember(Name = "type", EmitDefaultValue = false)] public string Type;
        [DataMember(Name = "seriesMasterId", EmitDefaultValue = false)] public string SeriesMasterId;
        [DataMember(Name = "isReminderOn", EmitDefaultValue = false)] public bool IsReminderOn;
        [DataMember(Name = "reminderMinutesBeforeStart", EmitDefaultValue = false)] public int ReminderMinutesBeforeStart;
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public MicrosoftRecurrence Recurrence;
        /// <summary>
        /// Maps the service's singleValueExtendedProperties array; each entry pairs a property id
        /// string with its string value.
        /// </summary>
        [DataMember(Name = "singleValueExtendedProperties", EmitDefaultValue = false)] public List<MicrosoftExtendedProperty> ExtendedProperties;
        [DataMember(Name = "categories", EmitDefaultValue = false)] public List<string> Categories;
    }

    [DataContract]
    internal class MicrosoftCategory
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "displayName", EmitDefaultValue = false)] public string DisplayName;
        [DataMember(Name = "color", EmitDefaultValue = false)] public string Color;
    }

    [DataContract]
    internal class MicrosoftCategoryPage
    {
        [DataMember(Name = "value", EmitDefaultValue = false)] public List<MicrosoftCategory> Value;
    }

    [DataContract]
    internal class MicrosoftExtendedProperty
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "value", EmitDefaultValue = false)] public string Value;
    }

    /// <summary>
    /// Write-side event shape. The flags and reminder minutes are nullable so that EmitDefaultValue
    /// = false drops them only when left null. IsAllDay = false is therefore sent as
    /// "isAllDay":false, whereas a plain bool false would be left out of the request. Any field
    /// left null is omitted from the request body.
    /// </summary>
    [DataContract]
    internal class MicrosoftEventWrite
    {
        [DataMember(Name = "transactionId", EmitDefaultValue = false)] public string TransactionId;
        [DataMember(Name = "subject", EmitDefaultValue = false)] public string Subject;
        [DataMember(Name = "body", EmitDefaultValue = false)] public MicrosoftBody Body;
        [DataMember(Name = "start", EmitDefaultValue = false)] public MicrosoftDateTime Start;
        [DataMember(Name = "end", EmitDefaultValue = false)] public MicrosoftDateTime End;
        [DataMember(Name = "isAllDay", EmitDefaultValue = false)] public bool? IsAllDay;
        [DataMember(Name = "isReminderOn", EmitDefaultValue = false)] public bool? IsReminderOn;
        [DataMember(Name = "reminderMinutesBeforeStart", EmitDefaultValue = false)] public int? ReminderMinutesBeforeStart;
        [DataMember(Name = "recurrence", EmitDefaultValue = false)] public MicrosoftRecurrence Recurrence;
        [DataMember(Name = "singleValueExtendedProperties", EmitDefaultValue = false)] public List<MicrosoftExtendedProperty> ExtendedProperties;
        [DataMember(Name = "categories", EmitDefaultValue = false)] public List<string> Categories;
    }

    [DataContract]
    internal class MicrosoftBody
    {
        [DataMember(Name = "contentType", EmitDefaultValue = false)] public string ContentType;
        [DataMember(Name = "content", EmitDefaultValue = false)] public string Content;
    }

    [DataContract]
    internal class MicrosoftDateTime
    {
        /// <summary>
        /// Kept as an unparsed string and read together with TimeZone; this shape does no date
        /// conversion.
        /// </summary>
        [DataMember(Name = "dateTime", EmitDefaultValue = false)] public string DateTime;
        [DataMember(Name = "timeZone", EmitDefaultValue = false)] public string TimeZone;
    }

    [DataContract]
    internal class MicrosoftRecurrence
    {
        [DataMember(Name = "pattern", EmitDefaultValue = false)] public MicrosoftRecurrencePattern Pattern;
        [DataMember(Name = "range", EmitDefaultValue = false)] public MicrosoftRecurrenceRange Range;
    }

    /// <summary>
    /// Numeric members are nullable so a pattern emits only the members it sets. A pattern can, for
    /// example, set Type, Interval and DaysOfWeek and leave Month and DayOfMonth out of the JSON.
    /// </summary>
    [DataContract]
    internal class MicrosoftRecurrencePattern
    {
        [DataMember(Name = "type", EmitDefaultValue = false)] public string Type;
        [DataMember(Name = "interval", EmitDefaultValue = false)] public int? Interval;
        [DataMember(Name = "month", EmitDefaultValue = false)] public int? Month;
        [DataMember(Name = "dayOfMonth", EmitDefaultValue = false)] public int? DayOfMonth;
        [DataMember(Name = "daysOfWeek", EmitDefaultValue = false)] public List<string> DaysOfWeek;
        [DataMember(Name = "firstDayOfWeek", EmitDefaultValue = false)] public string FirstDayOfWeek;
        [DataMember(Name = "index", EmitDefaultValue = false)] public string Index;
    }

    [DataContract]
    internal class MicrosoftRecurrenceRange
    {
        [DataMember(Name = "type", EmitDefaultValue = false)] public string Type;
        /// <summary>
        /// Range dates stay strings; nothing here parses or checks them.
        /// </summary>
        [DataMember(Name = "startDate", EmitDefaultValue = false)] public string StartDate;
        [DataMember(Name = "endDate", EmitDefaultValue = false)] public string EndDate;
        /// <summary>
        /// Left null, the member is omitted, so a range without a count sends no
        /// numberOfOccurrences.
        /// </summary>
        [DataMember(Name = "numberOfOccurrences", EmitDefaultValue = false)] public int? NumberOfOccurrences;
        [DataMember(Name = "recurrenceTimeZone", EmitDefaultValue = false)] public string RecurrenceTimeZone;
    }
}
