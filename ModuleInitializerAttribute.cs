namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this type; the compiler needs only its name to make a module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
