using System;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Allows you to obtain the path of the caller to the method.
    /// Obtain using C# 5 compiler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = false)]
    public class CallerFilePathAttribute : Attribute { }
}
