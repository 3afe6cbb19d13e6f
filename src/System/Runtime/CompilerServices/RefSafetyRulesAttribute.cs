/*
 * Declares a module-level attribute that stores an integer Version for ref safety rules, allowing
 * one use per module, and suppresses warning CS0436 for the type.
 */
namespace System.Runtime.CompilerServices
{
#pragma warning disable CS0436
    [System.AttributeUsage(
        System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
#pragma warning restore CS0436
}
