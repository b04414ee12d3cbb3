using System;

namespace PowerShellUniversal
{
    /// <summary>
    /// Marks a single property on a job to be updated when executing an action.
    /// NOTE: This is an internal API and may not change and may not be valid for customers to use.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ModelUpdateAttribute : Attribute
    {
    }
}
