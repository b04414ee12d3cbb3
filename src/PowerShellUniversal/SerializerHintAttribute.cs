/*
 * Guides how a property is serialized. Each constructor sets a different combination of name,
 * target type, default value, serialization type and data-file flag, and leaves the rest at their
 * defaults.
 */
using System;

namespace PowerShellUniversal
{
    public class SerializerHintAttribute : Attribute
    {
        public SerializerHintAttribute(string name, Type type = null, bool splat = false, bool dontEscapeString = false)
        {
            Name = name;
            Type = type;
            Splat = splat;
            DontEscapeString = dontEscapeString;
        }

        public SerializerHintAttribute(string name, object defaultValue)
        {
            Name = name;
            // Type comes from the default value's runtime type, so 5 gives Int32 and a null
            // defaultValue throws NullReferenceException here.
            Type = defaultValue.GetType();
            DefaultValue = defaultValue;
        }

        /// <summary>
        /// Only DataFile is set; Name and Type stay null.
        /// </summary>
        public SerializerHintAttribute(bool dataFile)
        {
            DataFile = dataFile;
        }

        /// <summary>
        /// FA special syntax for icons.
        /// </summary>
        public const string UDIcon = "UDIcon";
        
        /// <summary>
        /// Unlike the two-argument form, this overload leaves Type null and sets SerializationType
        /// instead.
        /// </summary>
        public SerializerHintAttribute(string name, object defaultValue, SerializationType serializationType)
        {
            Name = name;
            SerializationType = serializationType;
            DefaultValue = defaultValue;
        }

        public string Name { get; set; }

        public Type Type { get; set; }

        public SerializationType SerializationType { get; set; }

        /// <summary>
        /// Allows for custom serialization of properties with a default value when a serializer cannot determine the destination type.
        /// </summary>
        public object DefaultValue { get; set; }

        public bool Splat { get; set; }

        public bool DontEscapeString { get; set; }

        public bool DataFile { get; set; }

    }
}
