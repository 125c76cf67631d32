// Stand-in for Trainworks Reloaded: plug-ins' JSON read into the registers of a SimpleInjector container.
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using SimpleInjector;
using TrainworksReloaded.Base.Extensions;
using TrainworksReloaded.Core.Interfaces;
using UnityEngine;

namespace TrainworksReloaded.Base.Extensions
{
    public static class IdExtensions
    {
        public static string GetId(this string guid, string template, string id) => $"{guid}-{template}-{id}";
    }
}

namespace TrainworksReloaded.Core.Interfaces
{
    public interface IFactory<T> { string FactoryKey { get; } T GetValue(); }

    public interface IRegister<T> : IDictionary<string, T> { }

    public class Register<T> : Dictionary<string, T>, IRegister<T> { }
}

namespace TrainworksReloaded.Core.Extensions
{
    public static class ConfigurationBuilderExtensions
    {
        public static IConfigurationBuilder AddMergedJsonFile(this IConfigurationBuilder builder, List<string> paths) => paths.Aggregate(builder, (b, path) => b.AddJsonFile(path));
    }
}

namespace TrainworksReloaded.Core
{
    public class Railhead
    {
        private static readonly Railhead builder = new();
        internal readonly List<(string Guid, string Folder, Action<IConfigurationBuilder> Action)> plugins = new();

        public static Railhead GetBuilder() => builder;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Configure(string guid, Action<IConfigurationBuilder> action) => this.plugins.Add((guid, Path.GetDirectoryName(Assembly.GetCallingAssembly().Location), action));
    }

    public static class Railend
    {
        private static readonly List<Action<Container>> preActions = new(), postActions = new();
        private static Container container;

        public static void ConfigurePreAction(Action<Container> action) => preActions.Add(action);
        public static void ConfigurePostAction(Action<Container> action) => postActions.Add(action);

        public static Container GetContainer()
        {
            if (container != null) return container;
            container = new Container();
            preActions.ForEach(action => action(container));
            Register<MapNodeData> nodes = new();
            Register<Sprite> sprites = new();
            container.RegisterInstance<IRegister<MapNodeData>>(nodes);
            container.RegisterInstance<IRegister<Sprite>>(sprites);
            container.RegisterInstance<IRegister<StoryEventData>>(new Register<StoryEventData>());
            List<IFactory<MapNodeData>> factories = container.GetAllInstances<IFactory<MapNodeData>>().ToList();

            foreach (var (guid, folder, action) in Railhead.GetBuilder().plugins)
            {
                IConfigurationBuilder builder = new ConfigurationBuilder().SetBasePath(folder);
                action(builder);
                IConfiguration config = builder.Build();

                Dictionary<string, MapNodeIcon> icons = config.GetSection("game_objects").GetChildren().Where(o => o["type"] == "map_node_icon")
                    .ToDictionary(o => o["id"], o => UnityEngine.Object.Instantiate(Resources.FindObjectsOfTypeAll<MapNodeData>().Select(data => data.GetMapIconPrefab()).First(icon => icon != null)));

                foreach (IConfigurationSection node in config.GetSection("map_nodes").GetChildren())
                {
                    MapNodeData data = factories.First(factory => factory.FactoryKey == node["type"]).GetValue();
                    data.name = guid.GetId("MapNode", node["id"]);
                    data.mapIconPrefab = icons.GetValueOrDefault(node["prefab"] ?? "");
                    nodes.Add(data.name, data);
                }

                foreach (IConfigurationSection sprite in config.GetSection("sprites").GetChildren())
                {
                    string path = Path.Combine(folder, sprite["path"]);
                    sprites.Add(guid.GetId("Sprite", sprite["id"]), new Sprite { name = sprite["id"], texture = new Texture2D { name = Path.GetFileName(path) } });
                }
            }

            postActions.ForEach(action => action(container));
            return container;
        }
    }
}
