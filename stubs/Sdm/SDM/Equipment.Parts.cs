// Stand-in for the host SDK's SDM.Equipment.Parts: the part base, part types and the device part tree.
using System.Globalization;
using Prism.Events;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Events;
using SDM.Equipment.States;
using SDM.Motion.Abstractions;

namespace SDM.Equipment.Parts;

public abstract class PartBase
{
    private IReadOnlyDictionary<string, string> _ports = new Dictionary<string, string>();

    public string Path { get; private set; } = string.Empty;
    /// <summary>
    /// The last segment of the path, unique among the parts of one chamber.
    /// </summary>
    public string Key { get; private set; } = string.Empty;
    public string? DisplayName { get; private set; }
    public string Reference { get; private set; } = string.Empty;
    public IReadOnlyDictionary<string, string> Params { get; private set; } = new Dictionary<string, string>();
    public IIoImage Hardware { get; private set; } = null!;

    /// <summary>
    /// 宿主按部件声明初始化部件：端口映射指向 IO 映像中的点，随后调用 OnInitialize。
    /// </summary>
    public void Initialize(string typeKey, string path, string? displayName,
        IReadOnlyDictionary<string, string> parameters, IReadOnlyDictionary<string, string> ports, IIoImage hardware)
    {
        Path = path;
        Key = path[(path.LastIndexOf('.') + 1)..];
        DisplayName = displayName;
        Reference = typeKey + ":" + path;
        Params = parameters;
        _ports = ports;
        Hardware = hardware;
        OnInitialize();
    }

    protected virtual void OnInitialize()
    {
    }

    protected string GetPortKey(string port) =>
        GetOptionalPortKey(port) ?? throw new InvalidOperationException($"部件 {Path} 未映射必需端口 {port}");

    protected string? GetOptionalPortKey(string port) =>
        _ports.TryGetValue(port, out var key) && !string.IsNullOrWhiteSpace(key) ? key : null;

    /// <summary>
    /// An exception from the command becomes a Faulted result with the given code.
    /// </summary>
    protected async ValueTask<EqpCommandResult> RunCommandAsync(string failureCode, CancellationToken cancellationToken,
        Func<CancellationToken, ValueTask<EqpCommandResult>> command)
    {
        try
        {
            return await command(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return EqpCommandResult.Faulted(Path, failureCode, ex.Message);
        }
    }
}

/// <summary>
/// Marks a port property that may stay unwired (null).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OptionalSlotAttribute : Attribute;

public static class PartParams
{
    /// <summary>
    /// Parsed in the invariant culture; a missing or unparsable value gives the fallback.
    /// </summary>
    public static double GetDouble(IReadOnlyDictionary<string, string> parameters, string key, double fallback) =>
        parameters.TryGetValue(key, out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}

public enum PartVariableType
{
    Bool,
    Int32,
    Float
}

/// <summary>
/// A tag whose Value reads the live value on every access.
/// </summary>
public sealed record PartVariable(string Name, string DisplayName, PartVariableType Type, Func<object> Read)
{
    public object Value => Read();
}

public static class PartObservation
{
    /// <summary>
    /// The tag is named category.partKey.name, so the same tag of two parts differs.
    /// </summary>
    public static PartVariable DeviceTag(string category, string partKey, string name, string displayName,
        PartVariableType type, Func<object> read) =>
        new($"{category}.{partKey}.{name}", displayName, type, read);
}

public interface IPartTypeProvider
{
    IReadOnlyList<PartTypeDescriptor> PartTypes { get; }
}

public sealed record PartTypeDescriptor(string TypeKey, Type PartType, string DisplayName);

/// <summary>
/// 机型文件中的一条部件声明：类型键、路径、参数与端口映射（端口名 → IO 点键）。
/// </summary>
public sealed class PartDeclaration
{
    public string Type { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string? DisplayName { get; init; }
    public Dictionary<string, string> Params { get; init; } = [];
    public Dictionary<string, string> Ports { get; init; } = [];
}

public sealed class PartTree(IReadOnlyList<PartBase> parts)
{
    public IEnumerable<T> PartsOfType<T>() => parts.OfType<T>();
}

public sealed class EquipmentInstance
{
    public EquipmentStateMachine StateMachine { get; } = new();
}

public interface IDevicePartTree
{
    PartTree? Tree { get; }

    /// <summary>
    /// Throws InvalidOperationException until the tree is built.
    /// </summary>
    EquipmentInstance Current { get; }
}

/// <summary>
/// 设备树：按机型声明、经已注册的部件类型提供者在 IO 映像上建部件；每次建成后发布 EqpTopologyRebuiltEvent。
/// </summary>
public sealed class DevicePartTree(IIoImage hardware, IEventAggregator events) : IDevicePartTree
{
    private readonly EquipmentInstance _equipment = new();

    public PartTree? Tree { get; private set; }

    public EquipmentInstance Current => Tree is null ? throw new InvalidOperationException("设备树尚未建立") : _equipment;

    /// <summary>
    /// The old tree stays in place when a declaration fails.
    /// </summary>
    public void Build(IEnumerable<PartDeclaration> declarations, IEnumerable<IPartTypeProvider> providers)
    {
        var types = providers.SelectMany(p => p.PartTypes).ToDictionary(t => t.TypeKey);
        var parts = new List<PartBase>();
        foreach (var declaration in declarations)
        {
            if (!types.TryGetValue(declaration.Type, out var type))
                throw new InvalidOperationException($"未知部件类型 {declaration.Type}（{declaration.Path}）");
            var part = (PartBase)Activator.CreateInstance(type.PartType)!;
            part.Initialize(type.TypeKey, declaration.Path, declaration.DisplayName, declaration.Params, declaration.Ports, hardware);
            parts.Add(part);
        }

        Tree = new PartTree(parts);
        events.GetEvent<PubSubEvent<EqpTopologyRebuiltEvent>>().Publish(new EqpTopologyRebuiltEvent());
    }
}
