// The host application's part in loading and calling plug-in parts, as the example and the tests
// need it: one service collection for the host's services and every part's, then the [Plugin]
// classes, then the calls the host makes once a second.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Common.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace HostStandIn
{
    public class PluginHost : IDisposable
    {
        private readonly Dictionary<Assembly, PluginContext> _contexts = new();
        private ServiceProvider _provider;

        public PluginHost(string dataDir)
        {
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
        }

        public string DataDir { get; }

        /// <summary>The host's own services and every loaded part's.</summary>
        public IServiceCollection Services { get; } = new ServiceCollection();

        public IServiceProvider Provider => _provider;

        public List<object> Plugins { get; } = new();

        public static string AssemblyDirOf(string dataDir, Assembly assembly) =>
            Path.Combine(dataDir, "Plugins", assembly.GetName().Name);

        public static string ContentDirOf(string dataDir, Assembly assembly) =>
            Path.Combine(dataDir, "PluginContent", assembly.GetName().Name);

        /// <summary>Creates the part's configurators and lets them fill the service collection.</summary>
        public void Load(Assembly assembly)
        {
            var context = _contexts[assembly] = new PluginContext(AssemblyDirOf(DataDir, assembly), ContentDirOf(DataDir, assembly), assembly.GetName().Name);
            Directory.CreateDirectory(context.AssemblyDir);
            Directory.CreateDirectory(context.ContentDir);
            foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var constructor = type.GetConstructors().Single();
                var configurator = (IServiceConfigurator)constructor.Invoke(constructor.GetParameters()
                    .Select(p => p.ParameterType == typeof(PluginContext) ? context : throw new InvalidOperationException($"{type} asks for {p.ParameterType}"))
                    .ToArray());
                configurator.ConfigureServices(Services);
            }
        }

        /// <summary>Builds the container, with a Func of each registered service, and creates every [Plugin] class.</summary>
        public void Start()
        {
            var makeFunc = typeof(PluginHost).GetMethod(nameof(MakeFunc), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var serviceType in Services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToArray())
            {
                var factory = makeFunc.MakeGenericMethod(serviceType);
                Services.AddTransient(typeof(Func<>).MakeGenericType(serviceType), sp => factory.Invoke(null, new object[] { sp }));
            }
            _provider = Services.BuildServiceProvider();
            foreach (var (assembly, context) in _contexts)
                foreach (var pluginType in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                    Plugins.Add(pluginType.GetConstructors().Single().GetParameters().Any(p => p.ParameterType == typeof(PluginContext))
                        ? ActivatorUtilities.CreateInstance(_provider, pluginType, context)
                        : ActivatorUtilities.CreateInstance(_provider, pluginType));
        }

        /// <summary>The part's types, less those that need WPF, which does not run here.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        private static Func<T> MakeFunc<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

        /// <summary>Asks the document retrievers in CallOrder; the first document with a group name wins.</summary>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            var retrievers = _provider.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? new DocumentRetreiverAttribute().CallOrder);
            foreach (var retriever in retrievers)
            {
                try
                {
                    var document = retriever.GetDocument(application);
                    if (!string.IsNullOrEmpty(document?.DocumentGroupName))
                        return document;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
            return null;
        }

        /// <summary>Asks the application status providers, higher priority first; the first status given wins.</summary>
        public ApplicationStatus? GetStatus(ActiveProcess process)
        {
            var providers = _provider.GetServices<IApplicationStatusProvider>()
                .OrderByDescending(p => p.GetType().GetCustomAttribute<ApplicationStatusProviderAttribute>()?.ApplicationStatusPriority ?? ApplicationStatusPriority.Normal);
            foreach (var provider in providers)
            {
                try
                {
                    var status = provider.GetApplicationStatus(process, 0);
                    if (status != null)
                        return status;
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Hands each tag source its service info (the id from its part's manifest), then tells the
        /// parts that the tag source service is ready.
        /// </summary>
        public void InitializeTagSources(IReadOnlyDictionary<Type, string> serviceIds)
        {
            foreach (var tagSource in _provider.GetServices<ITagSource>())
                tagSource.ServiceInfo = new ServiceInfo(serviceIds[tagSource.GetType()]);
            _provider.GetRequiredService<IEventHub>().Publish(new TagSourceServiceInitializedEvent());
        }

        public void Dispose()
        {
            foreach (var plugin in Plugins.OfType<IDisposable>())
                plugin.Dispose();
            _provider?.Dispose();
        }
    }
}
