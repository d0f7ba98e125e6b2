/*
 * Registers the plugin's services with Prism. RegisterTypes fills a Microsoft DI ServiceCollection
 * with the part type provider, the safety supervisor and the runtime participant as singletons,
 * and adds SDK-interface aliases for the provider and the participant. It then copies the
 * collection into the Prism container. The static action logger is null until the runtime
 * participant's InitializeAsync sets it.
 */
using Prism.Ioc;
using Prism.Modularity;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.Abstractions;
using Plugin.Component.PlasmaPower.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Component.PlasmaPower;

/// <summary>
/// 等离子电源插件模块注册类
/// </summary>
[AutoRegister]
public class PlasmaPowerModule : IModule
{
    /// <summary>
    /// Stays null until InitializeActionLogger runs, so every reader must allow for null.
    /// </summary>
    internal static ILogService? ActionLogger { get; private set; }

    internal static void InitializeActionLogger(ILogService logger)
    {
        ActionLogger = logger;
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // The later Populate call casts the registry to IContainerExtension, so any other registry
        // type throws InvalidCastException there.
        var services = new ServiceCollection();

        services.AddSingleton<PlasmaPowerPartTypeProvider>();
        services.AddSingletonAlias<IPartTypeProvider, PlasmaPowerPartTypeProvider>();
        services.AddSingleton<PlasmaPowerSafetySupervisor>();

        // 手动注册特殊类型
        ConfigureManual(services);

        // 将手动注册的服务填充到 Prism 容器
        ((IContainerExtension)containerRegistry).Populate(services);
    }

    /// <summary>
    /// 手工注册不适合自动扫描的类型（泛型类、带特殊构造函数等）
    /// </summary>
    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<PlasmaPowerRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, PlasmaPowerRuntimeParticipant>();
    }

    public void OnInitialized(IContainerProvider containerProvider)
    {
    }
}
