/*
 * Declares the one part type this plugin adds to the equipment part tree: the key "PlasmaPower"
 * mapped to IoPlasmaPowerSupply, with a display name.
 */
using Plugin.Component.PlasmaPower.Parts;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK.Registration;

namespace Plugin.Component.PlasmaPower;

/// <summary>
/// 等离子电源部件类型声明。
/// </summary>
[Singleton<IPartTypeProvider>]
public sealed class PlasmaPowerPartTypeProvider : IPartTypeProvider
{
    private static readonly PartTypeDescriptor[] Types =
    [
        new PartTypeDescriptor("PlasmaPower", typeof(IoPlasmaPowerSupply), "等离子电源（IO 款）")
    ];

    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}
