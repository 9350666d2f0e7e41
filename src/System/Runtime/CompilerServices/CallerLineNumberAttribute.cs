using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Allows you to obtain the line number in the source file at which the method is called.
    /// Obtain using C# 5 compiler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class CallerLineNumberAttribute : Attribute { }
}
