using System;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Marks a model property that is not compared when two models are checked for an equal view.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class NotViewEquatableAttribute : Attribute
    {
    }
}
