// Stand-in for the host SDK's SDM.Plugin.Abstractions.
namespace SDM.Plugin.Abstractions;

/// <summary>
/// Marks a module that the host loads by itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class AutoRegisterAttribute : Attribute;
