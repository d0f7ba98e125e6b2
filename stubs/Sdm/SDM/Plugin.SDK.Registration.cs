// Stand-in for the host SDK's SDM.Plugin.SDK.Registration.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.Plugin.SDK.Registration;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
public sealed class SingletonAttribute<TService> : Attribute;

public static class ServiceCollectionAliasExtensions
{
    /// <summary>
    /// TService resolves to the very singleton registered as TImplementation.
    /// </summary>
    public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService =>
        services.AddSingleton<TService>(provider => provider.GetRequiredService<TImplementation>());
}
