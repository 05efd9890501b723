/*
 * Holds a day, a period and a text as fields serialized through data contracts.
 */
using System.Runtime.Serialization;

namespace FamilyPlanner {
    [DataContract]
    public sealed class TimetableSlot {
        [DataMember] public int Day;
        [DataMember] public int Period;
        [DataMember] public string Text;
    }
}
