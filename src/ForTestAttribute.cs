using System;

namespace Rodnarok
{
    /// <summary>Marks a member that exists only for the unit tests to call.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field,
        Inherited = false)]
    internal sealed class ForTestAttribute : Attribute
    {
    }
}
