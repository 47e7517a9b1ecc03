/*
 * Declares a class-only marker attribute taking optional id, name and version;
 * Conditional("CodeGeneration") keeps its uses out of builds lacking that symbol.
 */
#pragma warning disable CS0436

namespace BepInEx.Preloader.Core.Patching
{
    [System.AttributeUsage(System.AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    [System.Diagnostics.Conditional("CodeGeneration")]
    internal sealed class PatcherAutoPluginAttribute : System.Attribute
    {
        public PatcherAutoPluginAttribute(string id = null, string name = null, string version = null) { }
    }
}
