/*
 * Holds one named parameter of a one-time schedule and converts it to and from ScheduleParameter
 * by copying Name, Value, Type and Variable in each direction.
 */
using System.Runtime.Serialization;

namespace PowerShellUniversal
{
    [DataContract]
    public class OneTimeScheduleParameter : IModel
    {
        [DataMember(Order = 1)]
        public long Id { get; set; }
        [DataMember(Order = 2)]
        public string Name { get; set; }
        [DataMember(Order = 3)]
        public string Value { get; set; }
        [DataMember(Order = 4)]
        public string Type { get; set; }
        [DataMember(Order = 5)]
        public bool Variable { get; set; }

        /// <summary>
        /// The new object's Id is not copied and stays 0. The members of parameter are read
        /// directly, so it must not be null.
        /// </summary>
        public static OneTimeScheduleParameter FromScheduleParameter(ScheduleParameter parameter)
        {
            return new OneTimeScheduleParameter()
            {
                Name = parameter.Name,
                Value = parameter.Value,
                Type = parameter.Type,
                Variable = parameter.Variable
            };
        }

        /// <summary>
        /// Returns a new <see cref="ScheduleParameter" /> with values from this object.
        /// </summary>
        public ScheduleParameter ToScheduleParameter()
        {
            // Id is not carried over to the new ScheduleParameter, so this conversion loses this
            // object's stored Id.
            return new ScheduleParameter()
            {
                Name = Name,
                Value = Value,
                Type = Type,
                Variable = Variable
            };
        }
    }
}
