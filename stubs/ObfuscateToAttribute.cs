// Stand-in for SmartAssembly.Attributes' ObfuscateToAttribute, which NuGet does not serve here.
// It only marks a type for an obfuscator and does nothing.
namespace SmartAssembly.Attributes;

[AttributeUsage(AttributeTargets.All)]
public sealed class ObfuscateToAttribute : Attribute
{
    public ObfuscateToAttribute(string newName)
    {
    }
}
