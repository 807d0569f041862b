// Stand-in for the host application's plug-in contracts: the configurator a part implements,
// the [Plugin] marker and the context the host hands to a configurator.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Oblatix.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string assemblyDir, string contentDir, string spec)
        {
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
            Spec = spec;
        }

        /// <summary>Folder the part's assembly was loaded from; read-only files ship there.</summary>
        public string AssemblyDir { get; }

        /// <summary>Writable folder the host gives the part for its own data.</summary>
        public string ContentDir { get; }

        public string Spec { get; }
    }
}
