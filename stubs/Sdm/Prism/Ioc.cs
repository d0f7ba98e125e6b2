// Stand-in for Prism.Ioc (Prism.Core is not served here); the container hands on to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerRegistry
{
}

public interface IContainerProvider
{
    object Resolve(Type type);
}

public interface IContainerExtension : IContainerRegistry, IContainerProvider
{
    void Populate(IServiceCollection services);
}

public static class ContainerProviderExtensions
{
    public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
}

/// <summary>
/// Descriptors are collected by Populate; the service provider is built from them at the first
/// Resolve, when the host and every module have registered.
/// </summary>
public sealed class ServiceCollectionContainer : IContainerExtension
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private ServiceProvider? _provider;

    public void Populate(IServiceCollection services)
    {
        foreach (var descriptor in services)
            _services.Add(descriptor);
    }

    public object Resolve(Type type)
    {
        _provider ??= _services.BuildServiceProvider();
        return _provider.GetRequiredService(type);
    }
}
