/*
 * Serialization modes: none, UDIcon or hashtable.
 */
namespace PowerShellUniversal;

public enum SerializationType
{
    None,
    UDIcon,
    Hashtable
}
