// Stand-in for the host SDK's registration: the attributes a plug-in marks its classes with, and the
// scan the host runs over a plug-in assembly to register them in its container.
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using SDM.Flow.Abstractions;

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>Registers the class as a singleton of itself.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class SingletonAttribute : Attribute
    {
        public virtual Type? ServiceType => null;
    }

    /// <summary>Registers the class as a singleton of itself and of <typeparamref name="TService"/> (one instance).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class SingletonAttribute<TService> : SingletonAttribute
    {
        public override Type? ServiceType => typeof(TService);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    /// <summary>Declares a flow node the host's flow engine can run by its id.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FlowNodeAttribute : Attribute
    {
        public FlowNodeAttribute(string id, FlowNodeGroup group, string displayName)
        {
            Id = id;
            Group = group;
            DisplayName = displayName;
        }

        public string Id { get; }
        public FlowNodeGroup Group { get; }
        public string DisplayName { get; }
        public string? Icon { get; set; }
        public string? IconAsset { get; set; }
    }

    public static class PluginRegistration
    {
        /// <summary>
        /// Registers every class of the assembly marked [Singleton], [Singleton&lt;T&gt;] or [Transient].
        /// Classes that cannot load here (for example WPF views) are passed over.
        /// </summary>
        public static IServiceCollection AddPluginServices(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in LoadableTypes(assembly))
            {
                try
                {
                    if (!type.IsClass || type.IsAbstract)
                        continue;
                    var singletons = type.GetCustomAttributes<SingletonAttribute>(false).ToList();
                    if (singletons.Count > 0)
                    {
                        services.AddSingleton(type);
                        foreach (var serviceType in singletons.Select(s => s.ServiceType).OfType<Type>())
                            services.AddSingleton(serviceType, sp => sp.GetRequiredService(type));
                    }
                    else if (type.IsDefined(typeof(TransientAttribute), false))
                    {
                        services.AddTransient(type);
                    }
                }
                catch (Exception ex) when (ex is TypeLoadException or FileNotFoundException or FileLoadException)
                {
                }
            }

            return services;
        }

        /// <summary>The types of the assembly that load here.</summary>
        public static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.OfType<Type>();
            }
        }
    }
}
