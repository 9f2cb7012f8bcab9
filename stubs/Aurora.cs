// Stand-in for the Aurora host framework's API (namespaces Aurora, Aurora.Api, Aurora.Api.DataType):
// the logger, the device manager, the event hub and the in-memory model, ingredient and recipe stores
// that the application fills. Only the members the plug-in calls, plus the few the host uses to fill them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using Aurora.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aurora
{
    public static class ApplicationExt
    {
        public static string DataPath { get; set; } = Environment.CurrentDirectory;
    }

    public static class VersionChecker
    {
        public static void Print(AssemblyName assemblyName)
        {
            new Logger(nameof(VersionChecker)).I($"{assemblyName.Name} {assemblyName.Version}");
        }
    }

    public static class JsonManager
    {
        /// <summary>
        /// Reads a dotted key ("A.B") from a JSON file; default(T) when the file or the key is missing.
        /// </summary>
        public static T GetValue<T>(string path, string key)
        {
            if (!File.Exists(path))
            {
                return default(T);
            }

            var token = JObject.Parse(File.ReadAllText(path)).SelectToken(key);
            return token == null ? default(T) : token.ToObject<T>();
        }
    }

    public class AuroraEnv
    {
        public DeviceManager DeviceManager { get; } = new DeviceManager();
        public EventObservable EventObservable { get; } = new EventObservable();
        public ModelManager ModelManager { get; } = new ModelManager();
        public IngredientsManager IngredientsManager { get; } = new IngredientsManager();
        public RecipeManager RecipeManager { get; } = new RecipeManager();
    }
}

namespace Aurora.Api
{
    public class Logger
    {
        private readonly string _Module;

        public Logger(string module)
        {
            _Module = module;
        }

        public void I(string msg, string func = null) => Write("I", msg, func);
        public void W(string msg, string func = null) => Write("W", msg, func);
        public void E(string msg, string func = null) => Write("E", msg, func);
        public void V(string msg, string func = null) => Write("V", msg, func);

        public void FuncI(string msg, params object[] args) => Write("I", Format(msg, args), null);
        public void FuncW(string msg, params object[] args) => Write("W", Format(msg, args), null);
        public void FuncE(string msg, params object[] args) => Write("E", Format(msg, args), null);
        public void FuncV(string msg, params object[] args) => Write("V", Format(msg, args), null);

        private static string Format(string msg, object[] args)
        {
            return args.Length == 0 ? msg : string.Format(msg, args);
        }

        private void Write(string level, string msg, string func)
        {
            Console.WriteLine(func == null ? $"[{level}] {_Module} {msg}" : $"[{level}] {_Module} {func}: {msg}");
        }
    }

    public class TactTimeChecker
    {
        public TactTimeChecker(string module)
        {
        }
    }

    public interface IDeviceConfig
    {
    }

    public interface IDevice
    {
        IDeviceConfig Config { get; set; }
    }

    public interface IDeviceRegistry
    {
        void Register(string id, Func<IDevice> create, IDeviceConfig defaultConfig);
    }

    public class DeviceManager : IDeviceRegistry
    {
        private readonly Logger _Logger = new Logger(nameof(DeviceManager));
        private readonly Dictionary<string, Tuple<Func<IDevice>, IDeviceConfig>> _Factories = new Dictionary<string, Tuple<Func<IDevice>, IDeviceConfig>>();
        private readonly Dictionary<string, IDevice> _Devices = new Dictionary<string, IDevice>();

        public void Register(string id, Func<IDevice> create, IDeviceConfig defaultConfig)
        {
            lock (_Devices)
            {
                _Factories[id] = Tuple.Create(create, defaultConfig);
                _Logger.I($"{id} registered.");
            }
        }

        public bool IsRegisteredDevice(string id)
        {
            lock (_Devices)
            {
                return _Factories.ContainsKey(id);
            }
        }

        /// <summary>
        /// Creates the device once through its factory and hands it its config: DataPath/_config_device/id.json
        /// read into the default config's type, or the registered default config when there is no file.
        /// Null when the id is not registered or the factory fails.
        /// </summary>
        public IDevice GetDevice(string id)
        {
            lock (_Devices)
            {
                if (_Devices.TryGetValue(id, out var device))
                {
                    return device;
                }

                if (!_Factories.TryGetValue(id, out var factory))
                {
                    _Logger.E($"{id} is not registered.");
                    return null;
                }

                try
                {
                    device = factory.Item1();
                    device.Config = ReadConfig(id, factory.Item2);
                    _Devices[id] = device;
                    return device;
                }
                catch (Exception ex)
                {
                    _Logger.E($"{id} : {ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Forgets every registration and created device, as the host does when it reloads its devices.
        /// </summary>
        public void Clear()
        {
            lock (_Devices)
            {
                _Factories.Clear();
                _Devices.Clear();
            }
        }

        private static IDeviceConfig ReadConfig(string id, IDeviceConfig defaultConfig)
        {
            string path = Path.Combine(ApplicationExt.DataPath, "_config_device", $"{id}.json");
            if (!File.Exists(path))
            {
                return defaultConfig;
            }

            var settings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };
            return (IDeviceConfig)JsonConvert.DeserializeObject(File.ReadAllText(path), defaultConfig.GetType(), settings);
        }
    }

    public class EventObservable
    {
        private readonly Dictionary<string, Subject<string>> _Subjects = new Dictionary<string, Subject<string>>();

        public IObservable<string> AsObservable(string eventId)
        {
            return GetSubject(eventId).AsObservable();
        }

        public void Publish(string eventId)
        {
            GetSubject(eventId).OnNext(eventId);
        }

        private Subject<string> GetSubject(string eventId)
        {
            lock (_Subjects)
            {
                if (!_Subjects.TryGetValue(eventId, out var subject))
                {
                    subject = new Subject<string>();
                    _Subjects[eventId] = subject;
                }
                return subject;
            }
        }
    }

    /// <summary>
    /// Items by owner (a model or a recipe) and key, as the host fills them.
    /// </summary>
    public abstract class ItemStore
    {
        private readonly Dictionary<string, Dictionary<string, object>> _Items = new Dictionary<string, Dictionary<string, object>>();

        protected IEnumerable<string> Owners() => _Items.Keys.ToList();

        protected object Item(string owner, string key)
        {
            return _Items.TryGetValue(owner, out var items) && items.TryGetValue(key, out var item) ? item : null;
        }

        protected void SetItem(string owner, string key, object item)
        {
            if (!_Items.ContainsKey(owner))
            {
                _Items[owner] = new Dictionary<string, object>();
            }
            _Items[owner][key] = item;
        }

        public void Clear() => _Items.Clear();
    }

    public class ModelManager : ItemStore
    {
        public IEnumerable<string> Models() => Owners();
        public object ModelItem(string model, string key) => Item(model, key);
        public void SetModelItem(string model, string key, object item) => SetItem(model, key, item);
    }

    public interface IIngredient
    {
        IEnumerable<Tuple<string, object>> Items();
        object IngredientItem(string name);
    }

    public class Ingredient : IIngredient
    {
        private readonly List<Tuple<string, object>> _Items = new List<Tuple<string, object>>();

        public IEnumerable<Tuple<string, object>> Items() => _Items.ToList();

        public object IngredientItem(string name) => _Items.FirstOrDefault(m => m.Item1 == name)?.Item2;

        public void Add(string name, object item) => _Items.Add(Tuple.Create(name, item));
    }

    public class IngredientsManager
    {
        private readonly Dictionary<string, IIngredient> _Ingredients = new Dictionary<string, IIngredient>();

        public IIngredient Ingredient(string key)
        {
            return _Ingredients.TryGetValue(key, out var ingredient) ? ingredient : null;
        }

        public void SetIngredient(string key, IIngredient ingredient) => _Ingredients[key] = ingredient;
    }

    public class RecipeInfo
    {
        public string Id { get; set; }
    }

    public class RecipeManager : ItemStore
    {
        public IEnumerable<RecipeInfo> Recipes() => Owners().Select(m => new RecipeInfo { Id = m }).ToList();
        public object RecipeItem(string id, string key) => Item(id, key);
        public void SetRecipeItem(string id, string key, object item) => SetItem(id, key, item);
    }
}

namespace Aurora.Api.DataType
{
    public class ImageSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Channel { get; set; }
        public int BitDepth { get; set; }
    }

    public static class ResultCode
    {
        public const int OK = 0;
    }
}
