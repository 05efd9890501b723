/*
 * Serializable diary record; Date, Title, Content and UpdatedAt are always written as data
 * members, while Mood and Lead are optional.
 */
using System;
using System.Runtime.Serialization;

namespace FamilyPlanner {
    [DataContract]
    public sealed class DiaryEntry {
        [DataMember] public DateTime Date;
        [DataMember] public string Title;
        /// <summary>
        /// EmitDefaultValue = false leaves Mood and Lead out of serialized output while they are
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string Mood;
        [DataMember(EmitDefaultValue = false)] public string Lead;
        [DataMember] public string Content;
        [DataMember] public DateTime UpdatedAt;
    }
}
