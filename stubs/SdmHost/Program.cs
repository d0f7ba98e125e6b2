// Example host standing in for the host platform: loads PlasmaPowerModule, builds the part tree on simulated IO, runs the participant and takes typed commands.
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.PlasmaPower;
using Plugin.Component.PlasmaPower.Parts;
using Prism.Events;
using Prism.Ioc;
using SDM.Core.Abstractions;
using SDM.Core.Enums;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Equipment.Capabilities;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK;

if (args.Length != 1)
{
    Console.Error.WriteLine("用法：SdmHost <机型文件.json>，命令从标准输入逐行读取");
    return 2;
}

var io = new SimulatedIoImage();
var events = new EventAggregator();
var alarms = new AlarmSystem(events);
var tree = new DevicePartTree(io, events);
var container = new ServiceCollectionContainer();
container.Populate(new ServiceCollection()
    .AddSingleton<ILogService>(new ConsoleLogService())
    .AddSingleton<IEventAggregator>(events)
    .AddSingleton<IAlarmSystem>(alarms)
    .AddSingleton<IDevicePartTree>(tree));

var module = new PlasmaPowerModule();
module.RegisterTypes(container);
module.OnInitialized(container);

events.GetEvent<PubSubEvent<AlarmChangedEvent>>().Subscribe(change =>
    Console.WriteLine($"[报警 {change.Kind}] {change.After.Level} {change.After.AlarmId}：{change.After.Message.Text}"));

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
void BuildTree() => tree.Build(
    JsonSerializer.Deserialize<List<PartDeclaration>>(File.ReadAllText(args[0]), json)!,
    container.Resolve<IEnumerable<IPartTypeProvider>>());
BuildTree();

var participants = container.Resolve<IEnumerable<ISdmRuntimeParticipant>>().ToList();
foreach (var participant in participants)
    await participant.InitializeAsync(CancellationToken.None);
foreach (var participant in participants)
    await participant.StartAsync(CancellationToken.None);
foreach (var participant in participants)
    await participant.OnApplicationReadyAsync(CancellationToken.None);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line);
    try
    {
        await RunAsync(words);
    }
    catch (Exception ex)
    {
        Console.WriteLine("错误：" + (ex is IndexOutOfRangeException ? "缺少参数" : ex.Message));
    }
}

foreach (var participant in participants)
    await participant.StopAsync(CancellationToken.None);
return 0;

async Task RunAsync(string[] words)
{
    switch (words[0])
    {
        case "power":
            Print(await Supply(words[1]).SetPowerAsync(new Power(double.Parse(words[2], CultureInfo.InvariantCulture)), CancellationToken.None));
            break;
        case "enable":
            Print(await Supply(words[1]).EnableAsync(CancellationToken.None));
            break;
        case "disable":
            Print(await Supply(words[1]).DisableAsync(CancellationToken.None));
            break;
        case "io" when words.Length > 2:
            Point(words[1]).Value = bool.TryParse(words[2], out var on) ? (on ? 1 : 0) : double.Parse(words[2], CultureInfo.InvariantCulture);
            break;
        case "io":
            Console.WriteLine($"{words[1]} = {Point(words[1]).Value.ToString(CultureInfo.InvariantCulture)}");
            break;
        case "fail":
            Point(words[1]).FailWrites = true;
            break;
        case "tags":
            foreach (var variable in Part(words[1]).Variables)
                Console.WriteLine($"{variable.Name} = {Convert.ToString(variable.Value, CultureInfo.InvariantCulture)}");
            break;
        case "state":
            tree.Current.StateMachine.CurrentState = Enum.Parse<EquipmentState>(words[1], ignoreCase: true);
            break;
        case "alarm":
            alarms.Raise(new AlarmRaiseRequest
            {
                AlarmId = "Host." + words[2],
                Category = "Host",
                Level = Enum.Parse<AlarmLevel>(words[1], ignoreCase: true),
                Message = new AlarmMessage("Host." + words[2], words[2])
            });
            break;
        case "rebuild":
            BuildTree();
            break;
        case "wait":
            await Task.Delay(int.Parse(words[1], CultureInfo.InvariantCulture));
            break;
        default:
            Console.WriteLine("错误：未知命令 " + words[0]);
            break;
    }
}

IoPlasmaPowerSupply Part(string path) =>
    tree.Tree!.PartsOfType<IoPlasmaPowerSupply>().FirstOrDefault(p => p.Path == path)
    ?? throw new ArgumentException("未知部件 " + path);

IPlasmaPowerSupply Supply(string path) => Part(path);

SimulatedIoPoint Point(string key) =>
    io.Points.TryGetValue(key, out var point) ? point : throw new ArgumentException("未知 IO 点 " + key);

static void Print(EqpCommandResult result) =>
    Console.WriteLine($"{result.Outcome} {result.Code} {result.Message}".TrimEnd());
