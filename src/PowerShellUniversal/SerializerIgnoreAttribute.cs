/*
 * Marker attribute, allowed only on properties, that carries no data of its own.
 */
using System;

namespace PowerShellUniversal
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SerializerIgnoreAttribute : Attribute
    {
        public SerializerIgnoreAttribute()
        {

        }
    }
}
