// New in the build: written from its callers (the [Constant] marks on the UserText properties).
using System;

namespace aux
{
    /// <summary>
    /// Marks a UserText property whose text is fixed for the current language; nothing reads it at
    /// run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ConstantAttribute : Attribute
    {
    }
}
