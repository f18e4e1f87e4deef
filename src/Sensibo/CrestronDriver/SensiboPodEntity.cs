/*
 * Exposes one air-conditioner pod as a driver entity. The constructor loads the UI definition,
 * registers the extension commands, label properties and two button grids, then applies an initial
 * view while notifications are suppressed. Poll results arrive through UpdateFromPod, which
 * rebuilds a PodView and pushes each derived value through change-detecting setters that notify
 * only when a value actually differs. Commands update the local property first, then send through
 * the platform on a worker task, and rebuild from the last known pod if the send reports failure.
 * Setpoint commands are clamped and debounced by a one-shot timer, so only the last value in a
 * burst is sent.
 */
using System;
using System.Linq;
using EvvoNia.Sensibo.Core;

namespace EvvoNia.Sensibo.CrestronDriver
{
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using Crestron.DeviceDrivers.EntityModel.Data;
    using Crestron.DeviceDrivers.EntityModel.Logging;
    using Crestron.DeviceDrivers.SDK;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

    /// <summary>
    /// The single entity a pod controller attaches to: one Sensibo pod and its state.
    /// </summary>
    internal sealed class SensiboPodEntity : ReflectedAttributeDriverEntity
    {
        /// <summary>
        /// Shared source of strings, temperature units, logging and the outgoing API calls; every
        /// send and presentation rebuild goes through it.
        /// </summary>
        private readonly SensiboPlatformDriver _platform;
        private readonly UiDefinitionProperty _uiDefinition;
        private readonly string _podId;
        /// <summary>
        /// Held while swapping _view and rebuilding definitions, and while setting _started.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Created disarmed (infinite due time and period). QueueSetpoint re-arms it as a one-shot
        /// on every call, so FlushSetpoint runs once, on a pool thread, after the last change.
        /// </summary>
        private readonly Timer _setpointTimer;
        /// <summary>
        /// Current value of every grid property id, keyed ordinally. The delegate getters and
        /// PublishGrid both lock on this dictionary itself.
        /// </summary>
        private readonly Dictionary<string, object> _gridValues =
            new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Example: three Setpoint Up presses 300 ms apart produce a single send about 900 ms after
        /// the third press.
        /// </summary>
        private static readonly TimeSpan SetpointDebounce = TimeSpan.FromMilliseconds(900);

        // AC grid slot counts. They must match the fixed tables in driver.ui.json:
        // the grid renders rows only while each row's Visible is true,
        // and each button reads its own Label/Icon/Visible, all notified live.
        internal const int ModeSlots = 6;
        /// <summary>
        /// Buttons sit two per row, so rows are (slots + 1) / 2: 6 mode slots give 3 rows and 8 fan
        /// slots give 4 rows.
        /// </summary>
        internal const int FanSlots = 8;

        /// <summary>
        /// Replaced on each UpdateFromPod; RefreshPresentation always rebuilds from whichever pod
        /// is current, including after a failed send.
        /// </summary>
        private SensiboPod _pod;
        /// <summary>
        /// Latest view; the command handlers read options, buttons, setpoint step and range from it
        /// at call time.
        /// </summary>
        private PodView _view;
        /// <summary>
        /// Empty until the first UpdateDefinitions, so the first build always runs and is not
        /// logged as a change.
        /// </summary>
        private string _definitionsKey = string.Empty;
        /// <summary>
        /// Value waiting out the debounce. While it is non-null, ApplyView shows it instead of the
        /// pod's reported target, so a poll landing mid-debounce does not snap the setpoint back.
        /// </summary>
        private double? _pendingSetpoint;
        /// <summary>
        /// Until Start sets this, definition rebuilds do not raise the definition-changed event.
        /// </summary>
        private bool _started;
        /// <summary>
        /// True only during construction, so the initial ApplyView fills fields and grid values
        /// without notifying.
        /// </summary>
        private bool _suppressNotifications = true;

        private bool _isOnline;
        private bool _isReady;
        private string _deviceLabel = string.Empty;
        private bool _isOn;
        private string _hvacMode = string.Empty;
        private string _fanLevel = string.Empty;
        private string _swing = string.Empty;
        private double _setpoint;
        private double _currentTemperature;
        private string _currentTemperatureLabel = string.Empty;
        private string _humidityLabel = string.Empty;
        private bool _hasHumidity;
        private string _temperatureUnits = "Celsius";
        private bool _thermostatCool;
        private bool _thermostatHeat;
        private bool _thermostatAuto;
        private bool _hasSetpoint;
        private bool _hasFanOptions;
        private bool _hasSwingOptions;
        private bool _hasClimateReact;
        private bool _climateReactEnabled;
        private string _tileIcon = "icClimateRegular";
        private string _tileStatus = string.Empty;

        /// <summary>
        /// The order matters: grids must be registered before ApplyView, because PublishGrid
        /// indexes _gridValues by id and would throw for an id never added.
        /// </summary>
        public SensiboPodEntity(string controllerId, SensiboPod pod,
            SensiboPlatformDriver platform, DriverControllerLogger logger,
            DriverImplementationResources resources, string driverDataDirectoryPath, string driverLogId)
            : base(controllerId)
        {
            _platform = platform;
            _pod = pod;
            _podId = pod.Id;
            // The callback ignores its state argument; nothing fires until QueueSetpoint calls
            // Change.
            _setpointTimer = new Timer(_ => FlushSetpoint(), null, Timeout.Infinite, Timeout.Infinite);

            var podDir = Path.Combine(driverDataDirectoryPath, "pod");
            // Construction fails outright when the pod UI definition folder is absent.
            _uiDefinition = UiDefinitionProperty.LoadFromDirectoryIfExists(
                podDir, resources.InitLogger, LogEntryLevel.Warning)
                ?? throw new InvalidOperationException($"UiDefinition not found at '{podDir}'.");
            AddProperty(this, "extension:uiDefinition", _uiDefinition);
            AddCommand(this, "extension:doCommand", new ExtensionDoCommandExecutor(GetCommand, resources.Logger));
            AddCommand(this, "extension:setPropertyValue", new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger));

            // Strings come through a delegate that reads _platform.Strings each time it is
            // invoked, rather than a value captured here.
            LabelProperties.Register((id, property) => AddProperty(this, id, property), () => _platform.Strings);
            RegisterButtonGrid("mode", ModeSlots);
            RegisterButtonGrid("fan", FanSlots);
            // Runs with _suppressNotifications still true and _started false, so it neither
            // notifies nor raises a definition event.
            ApplyView(PodView.From(pod, platform.TemperatureUnits, platform.Strings));
            // Assigned to the field directly; Start later publishes the online state with
            // notification.
            _isOnline = pod.IsAlive;

            // From here on, every change-detecting setter notifies.
            _suppressNotifications = false;
        }

        #region Indicators

        /// <summary>
        /// Updated from the pod's alive flag, combined with platform connectivity in SetOnline and
        /// forced false by Stop.
        /// </summary>
        [EntityProperty(Id = "onlineIndicator:isOnline", Type = DriverEntityValueType.Boolean)]
        public bool OnlineIndicatorIsOnline { get => _isOnline; private set => Set("onlineIndicator:isOnline", value, ref _isOnline); }

        // Pinned true once the entity is started.
        [EntityProperty(Id = "readyIndicator:isReady", Type = DriverEntityValueType.Boolean)]
        public bool ReadyIndicatorIsReady { get => _isReady; private set => Set("readyIndicator:isReady", value, ref _isReady); }

        #endregion

        #region Presentation and state

        // The extension controls bind tiles and text by property name, so these
        // presentation values are marked as extension UI properties.
        [EntityProperty(Id = "deviceLabel", FriendlyName = "Device Label", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string DeviceLabel { get => _deviceLabel; private set => Set("deviceLabel", value, ref _deviceLabel); }

        [EntityProperty(Id = "currentTemperature", FriendlyName = "Room Temperature", Type = DriverEntityValueType.Number)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public double CurrentTemperature { get => _currentTemperature; private set => Set("currentTemperature", value, ref _currentTemperature); }

        [EntityProperty(Id = "currentTemperatureLabel", FriendlyName = "Room Temperature Label", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string CurrentTemperatureLabel { get => _currentTemperatureLabel; private set => Set("currentTemperatureLabel", value, ref _currentTemperatureLabel); }

        [EntityProperty(Id = "humidityLabel", FriendlyName = "Humidity", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string HumidityLabel { get => _humidityLabel; private set => Set("humidityLabel", value, ref _humidityLabel); }
        [EntityProperty(Id = "hasHumidity", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasHumidity { get => _hasHumidity; private set => Set("hasHumidity", value, ref _hasHumidity); }

        [EntityProperty(Id = "temperatureUnits", FriendlyName = "Temperature Units", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TemperatureUnits { get => _temperatureUnits; private set => Set("temperatureUnits", value, ref _temperatureUnits); }

        [EntityProperty(Id = "thermostatCool", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ThermostatCool { get => _thermostatCool; private set => Set("thermostatCool", value, ref _thermostatCool); }

        [EntityProperty(Id = "thermostatHeat", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ThermostatHeat { get => _thermostatHeat; private set => Set("thermostatHeat", value, ref _thermostatHeat); }

        [EntityProperty(Id = "thermostatAuto", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ThermostatAuto { get => _thermostatAuto; private set => Set("thermostatAuto", value, ref _thermostatAuto); }

        [EntityProperty(Id = "hasSetpoint", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasSetpoint { get => _hasSetpoint; private set => Set("hasSetpoint", value, ref _hasSetpoint); }
        [EntityProperty(Id = "hasFanOptions", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasFanOptions { get => _hasFanOptions; private set => Set("hasFanOptions", value, ref _hasFanOptions); }

        [EntityProperty(Id = "hasSwingOptions", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasSwingOptions { get => _hasSwingOptions; private set => Set("hasSwingOptions", value, ref _hasSwingOptions); }
        [EntityProperty(Id = "hasClimateReact", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool HasClimateReact { get => _hasClimateReact; private set => Set("hasClimateReact", value, ref _hasClimateReact); }



        // tileIcon is the icon name the app renders for the pod tile;
        // tileStatus is the one-line summary.
        [EntityProperty(Id = "tileIcon", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileIcon { get => _tileIcon; private set => Set("tileIcon", value, ref _tileIcon); }

        [EntityProperty(Id = "tileStatus", Type = DriverEntityValueType.String)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string TileStatus { get => _tileStatus; private set => Set("tileStatus", value, ref _tileStatus); }

        #endregion

        #region Interface properties and commands

        [EntityProperty(Id = "isOn", FriendlyName = "Power", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool IsOn
        {
            get => _isOn;
            private set => Set("isOn", value, ref _isOn);
        }

        [EntityCommand(Id = "setIsOn", FriendlyName = "Set Power")]
        public void SetIsOn([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            // Set optimistically before sending; if the send reports failure, Send rebuilds from
            // _pod and restores the reported power state.
            IsOn = value;
            Send(p => AcStateBuilder.SetPower(p, value, ApiUnit), value ? "power on" : "power off");
        }

        [EntityProperty(Id = "climateReactEnabled", FriendlyName = "Climate React", Type = DriverEntityValueType.Boolean)]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public bool ClimateReactEnabled { get => _climateReactEnabled; private set => Set("climateReactEnabled", value, ref _climateReactEnabled); }

        [EntityCommand(Id = "setClimateReactEnabled", FriendlyName = "Set Climate React")]
        public void SetClimateReactEnabled([EntityParameter(Id = "value", Type = DriverEntityValueType.Boolean)] bool value)
        {
            ClimateReactEnabled = value;
            // The returned task is discarded, so the local value stands until the next
            // UpdateFromPod rebuilds the view.
            _ = _platform.SetClimateReactAsync(_podId, value);
        }

        [EntityCommand(Id = "setHvacMode", FriendlyName = "Set Mode")]
        public void SetHvacMode([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] string value)
        {
            // Reject anything the pod did not declare.
            if (string.IsNullOrEmpty(value) || !_view.ModeOptions.Any(o => o.Value == value))
            {
                return;
            }

            // Published before sending so the UI reflects the choice immediately.
            PublishString("hvacMode", value, ref _hvacMode);
            Send(p => AcStateBuilder.SetMode(p, value, ApiUnit), "mode " + value);
        }

        [EntityCommand(Id = "setFanLevel", FriendlyName = "Set Fan Level")]
        public void SetFanLevel([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] string value)
        {
            // Only null or empty values are dropped here; any other value goes to the builder as
            // given.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            PublishString("fanLevel", value, ref _fanLevel);
            Send(p => AcStateBuilder.SetFanLevel(p, value, ApiUnit), "fan " + value);
        }

        [EntityCommand(Id = "setSwing", FriendlyName = "Set Swing")]
        public void SetSwing([EntityParameter(Id = "value", Type = DriverEntityValueType.String)] string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            PublishString("swing", value, ref _swing);
            Send(p => AcStateBuilder.SetSwing(p, value, ApiUnit), "swing " + value);
        }

        // The pod has a single target temperature; all three setpoint commands write it.
        [EntityCommand(Id = "setCoolSetpoint", FriendlyName = "Set Cool Setpoint")]
        public void SetCoolSetpoint([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            // Cool, heat and auto all funnel into the same debounced path and the same _setpoint
            // field.
            QueueSetpoint(value);
        }

        [EntityCommand(Id = "setHeatSetpoint", FriendlyName = "Set Heat Setpoint")]
        public void SetHeatSetpoint([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            QueueSetpoint(value);
        }

        [EntityCommand(Id = "setAutoSetpoint", FriendlyName = "Set Auto Setpoint")]
        public void SetAutoSetpoint([EntityParameter(Id = "value", Type = DriverEntityValueType.Number)] double value)
        {
            QueueSetpoint(value);
        }

        #endregion

        #region Pod tile button grid: modes and fan

        // Each grid slot has a label, an icon and a visible property, all notified live.
        private object GridValue(string id) { lock (_gridValues) { return _gridValues[id]; } }

        /// <summary>
        /// Creates ids such as modeSlot3Label or fanRow2Visible. Each property's value type is
        /// fixed by its initial value: a bool becomes Boolean and anything else String. Later
        /// publishes to the same id must therefore keep that type, because ToValue casts on it.
        /// </summary>
        private void RegisterButtonGrid(string kind, int slots)
        {
            // Notifiable but not readable or settable; clients receive values through change
            // notifications.
            var metadata = new DriverEntityPropertyMetadata(isReadable: false, isNotifiable: true, isSettable: false);
            Grid(kind + "Header", string.Empty);
            for (var i = 1; i <= slots; i++)
            {
                Grid(kind + "Slot" + i + "Label", string.Empty);
                Grid(kind + "Slot" + i + "Icon", "icClimateDisabled");
                Grid(kind + "Slot" + i + "Visible", false);
            }
            for (var r = 1; r <= (slots + 1) / 2; r++)
            {
                Grid(kind + "Row" + r + "Visible", false);
            }

            // Stores the initial value, then registers a getter that looks up the current value by
            // id on each read.
            void Grid(string id, object initial)
            {
                _gridValues[id] = initial;
                var type = initial is bool ? DriverEntityValueType.Boolean : DriverEntityValueType.String;
                AddProperty(this, id, new DelegatePropertyInstance(
                    DriverEntityPropertyDefinition.Create(type, DriverEntityValueType.None),
                    metadata,
                    (instance, _) => ToValue(((SensiboPodEntity)instance).GridValue(id))));
            }
        }

        /// <summary>
        /// Fills slots in order from buttons. Slots past buttons.Count are blanked and hidden, and
        /// buttons beyond slots are not shown. A row is visible when its first slot index r*2 is
        /// below the button count. Example: 5 fan buttons in 8 slots gives visible slots 1 to 5 and
        /// rows 1 to 3 (0, 2 and 4 are below 5), while row 4 is hidden (6 is not).
        /// </summary>
        private void PublishButtonGrid(string kind, int slots, string header, IReadOnlyList<ButtonSlot> buttons)
        {
            PublishGrid(kind + "Header", header ?? string.Empty);
            for (var i = 0; i < slots; i++)
            {
                var button = i < buttons.Count ? buttons[i] : null;
                PublishGrid(kind + "Slot" + (i + 1) + "Label", button?.Label ?? string.Empty);
                if (button != null)
                {
                    // An empty slot keeps its previous icon; it is hidden anyway.
                    PublishGrid(kind + "Slot" + (i + 1) + "Icon", button.Icon);
                }
                PublishGrid(kind + "Slot" + (i + 1) + "Visible", button != null);
            }
            for (var r = 0; r < (slots + 1) / 2; r++)
            {
                PublishGrid(kind + "Row" + (r + 1) + "Visible", r * 2 < buttons.Count);
            }
        }

        /// <summary>
        /// The compare and store happen under the lock, and the notification happens after
        /// releasing it. Equals compares boxed bools and strings by value, so republishing the same
        /// value is silent. An id that was never registered throws.
        /// </summary>
        private void PublishGrid(string id, object value)
        {
            lock (_gridValues)
            {
                if (Equals(_gridValues[id], value))
                {
                    return;
                }
                _gridValues[id] = value;
            }
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(id, ToValue(value));
            }
        }

        private static DriverEntityValue ToValue(object value)
        {
            // Any non-bool is cast to string, so grid values must be bools or strings.
            return value is bool ? new DriverEntityValue((bool)value) : new DriverEntityValue((string)value);
        }

        // Slot presses: each sends the command of the button currently in that slot.
        [EntityCommand(Id = "modeSlot1")] public void ModeSlot1() => PressMode(0);
        [EntityCommand(Id = "modeSlot2")] public void ModeSlot2() => PressMode(1);
        [EntityCommand(Id = "modeSlot3")] public void ModeSlot3() => PressMode(2);
        [EntityCommand(Id = "modeSlot4")] public void ModeSlot4() => PressMode(3);
        [EntityCommand(Id = "modeSlot5")] public void ModeSlot5() => PressMode(4);
        [EntityCommand(Id = "modeSlot6")] public void ModeSlot6() => PressMode(5);
        [EntityCommand(Id = "fanSlot1")] public void FanSlot1() => PressFan(0);
        [EntityCommand(Id = "fanSlot2")] public void FanSlot2() => PressFan(1);
        [EntityCommand(Id = "fanSlot3")] public void FanSlot3() => PressFan(2);
        [EntityCommand(Id = "fanSlot4")] public void FanSlot4() => PressFan(3);
        [EntityCommand(Id = "fanSlot5")] public void FanSlot5() => PressFan(4);
        [EntityCommand(Id = "fanSlot6")] public void FanSlot6() => PressFan(5);
        [EntityCommand(Id = "fanSlot7")] public void FanSlot7() => PressFan(6);
        [EntityCommand(Id = "fanSlot8")] public void FanSlot8() => PressFan(7);

        /// <summary>
        /// Resolves the slot against _view at press time, so a press maps to whatever button
        /// currently occupies it; an out-of-range slot does nothing. SetHvacMode then validates the
        /// value again.
        /// </summary>
        private void PressMode(int slot)
        {
            var buttons = _view.ModeButtons;
            if (slot < buttons.Count)
            {
                SetHvacMode(buttons[slot].Value);
            }
        }

        /// <summary>
        /// Same as PressMode, but for the fan buttons and SetFanLevel.
        /// </summary>
        private void PressFan(int slot)
        {
            var buttons = _view.FanButtons;
            if (slot < buttons.Count)
            {
                SetFanLevel(buttons[slot].Value);
            }
        }

        // Programmable commands.

        [EntityCommand(Id = "powerOn", FriendlyName = "Power On")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOn() => SetIsOn(true);

        [EntityCommand(Id = "powerOff", FriendlyName = "Power Off")]
        [EntityCommandMetadata(Programmable = true)]
        public void PowerOff() => SetIsOn(false);

        /// <summary>
        /// Toggles from the local IsOn, which may already hold an optimistic value not yet
        /// confirmed by the pod.
        /// </summary>
        [EntityCommand(Id = "togglePower", FriendlyName = "Toggle Power")]
        [EntityCommandMetadata(Programmable = true)]
        public void TogglePower() => SetIsOn(!IsOn);

        /// <summary>
        /// Routed through SetHvacMode, so this is a no-op on a pod whose ModeOptions lack "cool";
        /// the same holds for the other mode commands.
        /// </summary>
        [EntityCommand(Id = "modeCool", FriendlyName = "Mode Cool")]
        [EntityCommandMetadata(Programmable = true)]
        public void ModeCool() => SetHvacMode("cool");

        [EntityCommand(Id = "modeHeat", FriendlyName = "Mode Heat")]
        [EntityCommandMetadata(Programmable = true)]
        public void ModeHeat() => SetHvacMode("heat");

        [EntityCommand(Id = "modeAuto", FriendlyName = "Mode Auto")]
        [EntityCommandMetadata(Programmable = true)]
        public void ModeAuto() => SetHvacMode("auto");

        [EntityCommand(Id = "modeDry", FriendlyName = "Mode Dry")]
        [EntityCommandMetadata(Programmable = true)]
        public void ModeDry() => SetHvacMode("dry");

        [EntityCommand(Id = "modeFan", FriendlyName = "Mode Fan")]
        [EntityCommandMetadata(Programmable = true)]
        public void ModeFan() => SetHvacMode("fan");

        /// <summary>
        /// Steps from _setpoint, which already holds any pending value, so repeated presses
        /// accumulate before the send: 24 with a step of 1 becomes 25, then 26. QueueSetpoint
        /// clamps the result to the range.
        /// </summary>
        [EntityCommand(Id = "setpointUp", FriendlyName = "Setpoint Up")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetpointUp() => QueueSetpoint(_setpoint + _view.SetpointStep);

        [EntityCommand(Id = "setpointDown", FriendlyName = "Setpoint Down")]
        [EntityCommandMetadata(Programmable = true)]
        public void SetpointDown() => QueueSetpoint(_setpoint - _view.SetpointStep);

        #endregion

        #region Lifecycle

        /// <summary>
        /// Marks the entity started so that later definition changes raise the event, pins ready to
        /// true, and re-notifies the UI definition value so clients get it after start.
        /// </summary>
        public void Start()
        {
            lock (_stateLock)
            {
                _started = true;
            }

            ReadyIndicatorIsReady = true;
            OnlineIndicatorIsOnline = _pod.IsAlive;

            var definition = _uiDefinition.GetValue(null, null);
            if (definition != null)
            {
                NotifyPropertyChanged("extension:uiDefinition", definition.Value);
            }
        }

        /// <summary>
        /// Disarms the timer so a setpoint still in its debounce is not sent, then drops both
        /// indicators.
        /// </summary>
        public void Stop()
        {
            _setpointTimer.Change(Timeout.Infinite, Timeout.Infinite);
            ReadyIndicatorIsReady = false;
            OnlineIndicatorIsOnline = false;
        }

        /// <summary>
        /// Online only when the platform connection and the pod's own alive flag are both true.
        /// </summary>
        public void SetOnline(bool online)
        {
            OnlineIndicatorIsOnline = online && _pod.IsAlive;
        }

        /// <summary>
        /// Logs only on alive-state transitions. The new pod is stored before refreshing, so the
        /// view is built from it.
        /// </summary>
        public void UpdateFromPod(SensiboPod pod)
        {
            if (pod.IsAlive != _pod.IsAlive)
            {
                _platform.LogInfo($"Pod {_podId}: Sensibo reports " +
                    (pod.IsAlive ? "online" : "offline (connectionStatus.isAlive = false)") + ".");
            }
            _pod = pod;
            RefreshPresentation();
            OnlineIndicatorIsOnline = pod.IsAlive;
        }

        /// <summary>
        /// Called from UpdateFromPod and from send tasks on pool threads; re-notifies the label
        /// properties, then rebuilds the view from _pod.
        /// </summary>
        public void RefreshPresentation()
        {
            LabelProperties.NotifyAll(NotifyPropertyChanged, _platform.Strings);
            ApplyView(PodView.From(_pod, _platform.TemperatureUnits, _platform.Strings));
        }

        /// <summary>
        /// Definitions are rebuilt before values are published. The changed event is raised outside
        /// the lock, and only after Start.
        /// </summary>
        private void ApplyView(PodView view)
        {
            bool definitionsChanged;
            lock (_stateLock)
            {
                _view = view;
                definitionsChanged = UpdateDefinitions(view);
            }

            if (definitionsChanged && _started)
            {
                RaiseDefinitionChangedEvent();
            }

            // Falls back to "Sensibo" when the room name is null, empty or whitespace.
            DeviceLabel = string.IsNullOrWhiteSpace(_pod.RoomName) ? "Sensibo" : _pod.RoomName;
            TemperatureUnits = view.TemperatureUnits;
            IsOn = view.IsOn;
            PublishString("hvacMode", view.HvacMode, ref _hvacMode);
            PublishString("fanLevel", view.FanLevel, ref _fanLevel);
            PublishString("swing", view.Swing, ref _swing);
            // Shows the pending debounced value in preference to the pod's reported target.
            PublishSetpoint(_pendingSetpoint ?? view.Setpoint);
            HasSetpoint = view.HasSetpoint;
            ThermostatCool = view.ThermostatCool;
            ThermostatHeat = view.ThermostatHeat;
            ThermostatAuto = view.ThermostatAuto;
            HasFanOptions = view.FanOptions.Count > 0;
            HasSwingOptions = view.SwingOptions.Count > 0;
            CurrentTemperature = view.CurrentTemperature;
            CurrentTemperatureLabel = view.CurrentTemperatureLabel;
            // Combines the localized label, ": " and the view's humidity text; empty when the pod
            // reports no humidity.
            HumidityLabel = view.HasHumidity
                ? _platform.Strings.Label("lblHumidity") + ": " + view.HumidityLabel : string.Empty;
            HasHumidity = view.HasHumidity;
            HasClimateReact = view.HasClimateReact;
            ClimateReactEnabled = view.ClimateReactEnabled;
            TileIcon = view.TileIcon;
            TileStatus = view.TileStatus;
            PublishButtonGrid("mode", ModeSlots, view.ModeHeader, view.ModeButtons);
            PublishButtonGrid("fan", FanSlots, view.FanHeader, view.FanButtons);
        }

        #endregion

        #region Dynamic definitions

        /// <summary>
        /// Builds a fingerprint of everything the dynamic definitions depend on: the option
        /// value=label lists, the setpoint range and the units, joined by "|". Properties are
        /// redefined only when this key changes, so routine polls cost one string comparison. Min
        /// and max are formatted with the current culture.
        /// </summary>
        private bool UpdateDefinitions(PodView view)
        {
            var key = string.Join("|", new[]
            {
                string.Join(",", view.ModeOptions.Select(o => o.Value + "=" + o.Label)),
                string.Join(",", view.DefinitionFanOptions.Select(o => o.Value + "=" + o.Label)),
                string.Join(",", view.DefinitionSwingOptions.Select(o => o.Value + "=" + o.Label)),
                view.DefinitionSetpointMin.ToString(),
                view.DefinitionSetpointMax.ToString(),
                view.TemperatureUnits,
            });

            if (key == _definitionsKey)
            {
                return false;
            }

            // Held around the re-adding of properties so definitions are replaced as one step.
            using (DefinitionLock.Enter())
            {
                var metadata = new DriverEntityPropertyMetadata(false, true, false);
                DefineSelector("hvacMode", "Mode", view.ModeOptions, e => e._hvacMode, metadata);
                DefineSelector("fanLevel", "Fan Level", view.DefinitionFanOptions, e => e._fanLevel, metadata);
                DefineSelector("swing", "Swing", view.DefinitionSwingOptions, e => e._swing, metadata);

                // A step of 1 means the published range allows whole degrees, matching the
                // rounding in PublishSetpoint.
                var setpointRange = new DriverEntityValueRange(view.DefinitionSetpointMin, view.DefinitionSetpointMax, 1);
                foreach (var id in new[] { "coolSetpoint", "heatSetpoint", "autoSetpoint" })
                {
                    // The three ids share one getter over _setpoint, so they always read the same
                    // value.
                    AddProperty(this, id, new DelegatePropertyInstance(
                        DriverEntityPropertyDefinition.Create(
                            DriverEntityValueType.Number, DriverEntityValueType.None, null, default, setpointRange, view.TemperatureUnits),
                        metadata,
                        (instance, _) => new DriverEntityValue(((SensiboPodEntity)instance)._setpoint)));
                }
            }

            // A non-empty previous key means this is a real change rather than the first build.
            if (_definitionsKey.Length > 0)
            {
                _platform.LogInfo($"Pod {_podId}: property definitions changed ({key}).");
            }
            _definitionsKey = key;
            return true;
        }

        /// <summary>
        /// Turns each option into an available value whose label is used as its localized text. The
        /// getter reads the entity field at query time, so the value stays current without
        /// redefining; a null field reads as empty.
        /// </summary>
        private void DefineSelector(string id, string name, IReadOnlyList<OptionItem> options,
            Func<SensiboPodEntity, string> getter, DriverEntityPropertyMetadata metadata)
        {
            var available = options.Select(o => new DriverEntityAvailableValue(o.Value, new DriverEntityLocalizedString(o.Label, o.Label), false)).ToArray();
            var definition = DriverEntityPropertyDefinition.Create(
                DriverEntityValueType.String, DriverEntityValueType.None,
                null, new DriverEntityLocalizedString(name, null), null, null, available);
            AddProperty(this, id, new DelegatePropertyInstance(
                definition,
                metadata,
                (instance, _) => new DriverEntityValue(getter((SensiboPodEntity)instance) ?? string.Empty)));
        }

        #endregion

        #region Commands out

        /// <summary>
        /// Derived from the platform's current units each time, so a units change applies to the
        /// next send.
        /// </summary>
        private string ApiUnit => PodView.ApiUnit(_platform.TemperatureUnits);

        /// <summary>
        /// Runs the send on a pool thread so the command handler returns at once. A false result
        /// rebuilds from _pod to undo the optimistic value; on success the state waits for the next
        /// poll.
        /// </summary>
        private void Send(Func<SensiboPod, AcState> build, string operation)
        {
            Task.Run(async () =>
            {
                if (!await _platform.SendAcStateAsync(_podId, build, operation).ConfigureAwait(false))
                {
                    RefreshPresentation();
                }
            });
        }

        private void QueueSetpoint(double value)
        {
            // Ignored entirely when the current view declares no setpoint.
            if (!_view.HasSetpoint)
            {
                return;
            }
            // Example: with a range of 16 to 30, a request for 32 becomes 30 and one for 10
            // becomes 16.
            value = Math.Max(_view.SetpointMin, Math.Min(_view.SetpointMax, value));
            lock (_stateLock)
            {
                _pendingSetpoint = value;
            }
            PublishSetpoint(value);
            // Each call restarts the countdown, so only the last value in a burst reaches
            // FlushSetpoint.
            _setpointTimer.Change(SetpointDebounce, Timeout.InfiniteTimeSpan);
        }

        private void FlushSetpoint()
        {
            // Snapshots the pending value so a newer queue during the await cannot change what is
            // sent.
            double? pending;
            lock (_stateLock)
            {
                pending = _pendingSetpoint;
            }
            if (pending == null)
            {
                return;
            }

            Task.Run(async () =>
            {
                var applied = await _platform.SendAcStateAsync(_podId,
                    p => AcStateBuilder.SetTarget(p, pending.Value, ApiUnit),
                    "setpoint " + pending.Value.ToString()).ConfigureAwait(false);
                // Cleared only if nothing different was queued meanwhile; a newer value stays
                // pending for its own timer run and keeps showing. The lock keeps a queue from
                // landing between the compare and the clear.
                lock (_stateLock)
                {
                    if (_pendingSetpoint == pending)
                    {
                        _pendingSetpoint = null;
                    }
                }
                // Rebuilds from _pod so the UI shows the reported target, or the newer pending
                // value if one exists.
                RefreshPresentation();
                if (!applied)
                {
                    _platform.LogError($"Pod {_podId}: setpoint not applied.");
                }
            });
        }

        #endregion

        #region Change detection

        /// <summary>
        /// Rounds half away from zero, so 22.5 becomes 23. One shared field backs all three
        /// setpoint ids, so a single change notifies all three.
        /// </summary>
        private void PublishSetpoint(double value)
        {
            value = Math.Round(value, MidpointRounding.AwayFromZero);
            if (_setpoint.Equals(value))
            {
                return;
            }
            _setpoint = value;
            if (_suppressNotifications)
            {
                return;
            }
            var val = new DriverEntityValue(value);
            NotifyPropertyChanged("coolSetpoint", val);
            NotifyPropertyChanged("heatSetpoint", val);
            NotifyPropertyChanged("autoSetpoint", val);
        }

        private void PublishString(string id, string value, ref string field)
        {
            Set(id, value, ref field);
        }

        /// <summary>
        /// Null is stored as empty, and the comparison is ordinal, so only a real text change
        /// notifies.
        /// </summary>
        private void Set(string id, string value, ref string field)
        {
            value = value ?? string.Empty;
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }
            field = value;
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        private void Set(string id, bool value, ref bool field)
        {
            if (field == value)
            {
                return;
            }
            field = value;
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        private void Set(string id, double value, ref double field)
        {
            // Equals treats NaN as equal to NaN, unlike ==, so a repeated NaN does not re-notify.
            if (field.Equals(value))
            {
                return;
            }
            field = value;
            if (!_suppressNotifications)
            {
                NotifyPropertyChanged(id, new DriverEntityValue(value));
            }
        }

        #endregion

        public override void Dispose()
        {
            // Stops any pending setpoint callback before the base entity is disposed.
            _setpointTimer.Dispose();
            base.Dispose();
        }
    }
}
