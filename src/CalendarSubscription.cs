/*
 * Holds one calendar subscription's settings and last-fetch results as a data-contract record, so
 * the whole object can be written to and read back from serialized form. Fields with
 * EmitDefaultValue=false are left out of the output while they are null.
 */
using System;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace FamilyPlanner {
    [DataContract]
    public class CalendarSubscription {
        [DataMember] public string Id;
        [DataMember] public string Name;
        [DataMember] public string Url;
        /// <summary>
        /// Field initializers like this one do not run when the data-contract serializer rebuilds
        /// an object, so stored data without a Slot comes back as null rather than "user1".
        /// </summary>
        [DataMember] public string Slot = "user1";
        [DataMember] public bool Visible = true;
        [DataMember(EmitDefaultValue=false)] public string ETag;
        [DataMember(EmitDefaultValue=false)] public string LastModified;
        [DataMember(EmitDefaultValue=false)] public string LastError;
        [DataMember(EmitDefaultValue=false)] public string LastWarning;
        /// <summary>
        /// Starts at the earliest DateTime, tagged UTC rather than Unspecified.
        /// </summary>
        [DataMember] public DateTime LastFetched = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        [DataMember] public int LastCount;
    }
}
