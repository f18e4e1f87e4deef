/*
 * Stand-in of the controller's driver SDK, not the real one: the entity base class, its property
 * and command types and the extension executors, written from the driver's calls. A
 * ReflectedAttributeDriverEntity reflects its subclass's [EntityProperty] properties and
 * [EntityCommand] methods into its tables; the host reads property values, runs commands by id with
 * named parameters, and hears PropertyChanged and DefinitionChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A property of an entity: its definition, metadata and how to read its value.</summary>
    public abstract class PropertyInstance
    {
        protected PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
            Definition = definition;
            Metadata = metadata;
        }

        public DriverEntityPropertyDefinition Definition { get; }
        public DriverEntityPropertyMetadata Metadata { get; }

        /// <summary>The value for the entity instance it was added with; null when it has none.</summary>
        public abstract DriverEntityValue? GetValue(object instance, object context);
    }

    public sealed class DelegatePropertyInstance : PropertyInstance
    {
        private readonly Func<object, object, DriverEntityValue> _getter;

        public DelegatePropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata,
            Func<object, object, DriverEntityValue> getter)
            : base(definition, metadata)
        {
            _getter = getter;
        }

        public override DriverEntityValue? GetValue(object instance, object context)
        {
            return _getter(instance, context);
        }
    }

    /// <summary>The extension UI definition: the text of a folder's driver.ui.json.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _text;

        private UiDefinitionProperty(string text)
            : base(DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.None),
                new DriverEntityPropertyMetadata(true, true, false))
        {
            _text = text;
        }

        /// <summary>Null, logged at the given level, when the folder holds no driver.ui.json.</summary>
        public static UiDefinitionProperty LoadFromDirectoryIfExists(string directory, DriverControllerLogger logger, LogEntryLevel level)
        {
            var path = Path.Combine(directory, "driver.ui.json");
            if (!File.Exists(path))
            {
                logger.Log(level, "No UI definition at '" + path + "'.");
                return null;
            }
            return new UiDefinitionProperty(File.ReadAllText(path));
        }

        public override DriverEntityValue? GetValue(object instance, object context)
        {
            return new DriverEntityValue(_text);
        }
    }

    /// <summary>Runs one command with its named parameters.</summary>
    public abstract class CommandExecutor
    {
        public abstract void Execute(object instance, IReadOnlyDictionary<string, DriverEntityValue> parameters);
    }

    /// <summary>An extension command, which runs another command of the entity by its id.</summary>
    public abstract class ExtensionCommandExecutor : CommandExecutor
    {
        private readonly Func<string, CommandExecutor> _getCommand;
        private readonly DriverControllerLogger _logger;

        protected ExtensionCommandExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        /// <summary>Runs the command with the parameters; an unknown id is logged.</summary>
        protected void Run(object instance, string id, IReadOnlyDictionary<string, DriverEntityValue> parameters)
        {
            var command = _getCommand(id);
            if (command == null)
            {
                _logger.Log(LogEntryLevel.Warning, GetType().Name + ": unknown command '" + id + "'.");
                return;
            }
            command.Execute(instance, parameters);
        }
    }

    /// <summary>
    /// extension:doCommand: runs the command named by the "command" parameter, handing on the
    /// parameters.
    /// </summary>
    public sealed class ExtensionDoCommandExecutor : ExtensionCommandExecutor
    {
        public ExtensionDoCommandExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
            : base(getCommand, logger)
        {
        }

        public override void Execute(object instance, IReadOnlyDictionary<string, DriverEntityValue> parameters)
        {
            Run(instance, parameters["command"].ToString(), parameters);
        }
    }

    /// <summary>
    /// extension:setPropertyValue: runs "set" + the property name with its first letter
    /// upper-cased, so isOn runs setIsOn with the "value" parameter.
    /// </summary>
    public sealed class ExtensionSetPropertyValueExecutor : ExtensionCommandExecutor
    {
        public ExtensionSetPropertyValueExecutor(Func<string, CommandExecutor> getCommand, DriverControllerLogger logger)
            : base(getCommand, logger)
        {
        }

        public override void Execute(object instance, IReadOnlyDictionary<string, DriverEntityValue> parameters)
        {
            var name = parameters["propertyName"].ToString();
            Run(instance, "set" + char.ToUpperInvariant(name[0]) + name.Substring(1),
                new Dictionary<string, DriverEntityValue> { { "value", parameters["value"] } });
        }
    }

    /// <summary>The lock that makes a set of definition changes one step for the host.</summary>
    public sealed class DefinitionLock
    {
        private readonly object _sync;

        internal DefinitionLock(object sync) { _sync = sync; }

        /// <summary>Holds the lock until the result is disposed, on the same thread.</summary>
        public IDisposable Enter()
        {
            Monitor.Enter(_sync);
            return new Release(_sync);
        }

        private sealed class Release : IDisposable
        {
            private object _sync;

            public Release(object sync) { _sync = sync; }

            public void Dispose()
            {
                var sync = Interlocked.Exchange(ref _sync, null);
                if (sync != null) Monitor.Exit(sync);
            }
        }
    }

    /// <summary>
    /// A driver entity whose properties and commands come from its attributes, plus those added by
    /// id. Adding under an id that exists replaces it.
    /// </summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, KeyValuePair<object, PropertyInstance>> _properties =
            new Dictionary<string, KeyValuePair<object, PropertyInstance>>();
        private readonly Dictionary<string, KeyValuePair<object, CommandExecutor>> _commands =
            new Dictionary<string, KeyValuePair<object, CommandExecutor>>();

        protected ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            DefinitionLock = new DefinitionLock(_sync);
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (var property in GetType().GetProperties(all))
            {
                var attribute = property.GetCustomAttribute<EntityPropertyAttribute>();
                if (attribute != null)
                {
                    AddProperty(this, attribute.Id, new DelegatePropertyInstance(
                        DriverEntityPropertyDefinition.Create(attribute.Type, DriverEntityValueType.None, null,
                            new DriverEntityLocalizedString(attribute.FriendlyName, null)),
                        new DriverEntityPropertyMetadata(true, true, false),
                        (instance, _) => ToValue(property.GetValue(instance))));
                }
            }
            foreach (var method in GetType().GetMethods(all))
            {
                var attribute = method.GetCustomAttribute<EntityCommandAttribute>();
                if (attribute != null)
                {
                    AddCommand(this, attribute.Id, new MethodExecutor(method));
                }
            }
        }

        public string ControllerId { get; }

        public event Action<string, DriverEntityValue> PropertyChanged;
        public event Action DefinitionChanged;

        protected DefinitionLock DefinitionLock { get; }

        public IReadOnlyList<string> PropertyIds
        {
            get { lock (_sync) { return _properties.Keys.ToList(); } }
        }

        public DriverEntityValue? GetPropertyValue(string id)
        {
            KeyValuePair<object, PropertyInstance> entry;
            lock (_sync)
            {
                if (!_properties.TryGetValue(id, out entry)) return null;
            }
            return entry.Value.GetValue(entry.Key, null);
        }

        public DriverEntityPropertyDefinition GetPropertyDefinition(string id)
        {
            KeyValuePair<object, PropertyInstance> entry;
            lock (_sync)
            {
                return _properties.TryGetValue(id, out entry) ? entry.Value.Definition : null;
            }
        }

        /// <summary>Runs the command with the parameters named by their ids; false when the id is unknown.</summary>
        public bool ExecuteCommand(string id, IReadOnlyDictionary<string, DriverEntityValue> parameters)
        {
            KeyValuePair<object, CommandExecutor> entry;
            lock (_sync)
            {
                if (!_commands.TryGetValue(id, out entry)) return false;
            }
            entry.Value.Execute(entry.Key, parameters);
            return true;
        }

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_sync)
            {
                _properties[id] = new KeyValuePair<object, PropertyInstance>(instance, property);
            }
        }

        protected void AddCommand(object instance, string id, CommandExecutor executor)
        {
            lock (_sync)
            {
                _commands[id] = new KeyValuePair<object, CommandExecutor>(instance, executor);
            }
        }

        /// <summary>The executor of a command id, or null.</summary>
        protected CommandExecutor GetCommand(string id)
        {
            KeyValuePair<object, CommandExecutor> entry;
            lock (_sync)
            {
                return _commands.TryGetValue(id, out entry) ? entry.Value : null;
            }
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            PropertyChanged?.Invoke(id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            DefinitionChanged?.Invoke();
        }

        public virtual void Dispose()
        {
        }

        private static DriverEntityValue ToValue(object value)
        {
            if (value is bool) return new DriverEntityValue((bool)value);
            if (value is double) return new DriverEntityValue((double)value);
            return new DriverEntityValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Calls an [EntityCommand] method, each parameter taken by its [EntityParameter] id.</summary>
        private sealed class MethodExecutor : CommandExecutor
        {
            private readonly MethodInfo _method;

            public MethodExecutor(MethodInfo method) { _method = method; }

            public override void Execute(object instance, IReadOnlyDictionary<string, DriverEntityValue> parameters)
            {
                var arguments = _method.GetParameters().Select(p =>
                {
                    var id = p.GetCustomAttribute<EntityParameterAttribute>()?.Id ?? p.Name;
                    DriverEntityValue value;
                    if (!parameters.TryGetValue(id, out value))
                        throw new ArgumentException("Missing parameter '" + id + "'.");
                    return Convert.ChangeType(value.Object, p.ParameterType, CultureInfo.InvariantCulture);
                }).ToArray();
                _method.Invoke(instance, arguments);
            }
        }
    }
}
