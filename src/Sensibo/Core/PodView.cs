/*
 * The pod as the driver entity shows it: every value it publishes, in the platform's temperature
 * units ("Celsius" or "Fahrenheit") and language. From builds a new view from a pod as polled and
 * never changes the pod. The Definition* members span every mode of the pod, so the property
 * definitions built from them stay the same when only the mode changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>Uma opção de seleção: valor da API e texto mostrado.</summary>
    public sealed class OptionItem
    {
        public OptionItem(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }
        public string Label { get; }
    }

    /// <summary>Um botão das grades de modo e ventilação.</summary>
    public sealed class ButtonSlot
    {
        public ButtonSlot(string value, string label, string icon)
        {
            Value = value;
            Label = label;
            Icon = icon;
        }

        public string Value { get; }
        public string Label { get; }
        public string Icon { get; }
    }

    /// <summary>Estado do Pod pronto para a interface.</summary>
    public sealed class PodView
    {
        /// <summary>
        /// Marks the tile when the pod is on and alive, and marks the selected button in each grid;
        /// IconOff marks the rest.
        /// </summary>
        private const string IconOn = "icClimateRegular";
        private const string IconOff = "icClimateDisabled";

        /// <summary>
        /// Views are built only by From.
        /// </summary>
        private PodView() { }

        public string TemperatureUnits { get; private set; }
        public bool IsOn { get; private set; }
        /// <summary>"off" while the pod is off, else the acState mode.</summary>
        public string HvacMode { get; private set; }
        public string FanLevel { get; private set; }
        public string Swing { get; private set; }
        /// <summary>
        /// "off" first, then the pod's modes in ModeOrder.
        /// </summary>
        public IReadOnlyList<OptionItem> ModeOptions { get; private set; }
        public IReadOnlyList<OptionItem> FanOptions { get; private set; }
        public IReadOnlyList<OptionItem> SwingOptions { get; private set; }
        /// <summary>
        /// The fan levels of all modes, duplicates removed, in the order first met, so the
        /// definition holds every level any mode allows.
        /// </summary>
        public IReadOnlyList<OptionItem> DefinitionFanOptions { get; private set; }
        public IReadOnlyList<OptionItem> DefinitionSwingOptions { get; private set; }
        public bool HasSetpoint { get; private set; }
        /// <summary>
        /// 0 when the acState has no target temperature.
        /// </summary>
        public double Setpoint { get; private set; }
        public double SetpointMin { get; private set; }
        public double SetpointMax { get; private set; }
        public double SetpointStep { get { return 1; } }
        /// <summary>
        /// The lowest and highest ends over every mode that lists temperatures, 0 when none does.
        /// </summary>
        public double DefinitionSetpointMin { get; private set; }
        public double DefinitionSetpointMax { get; private set; }
        /// <summary>
        /// At most one of the three is true; all are false while off or in any other mode.
        /// </summary>
        public bool ThermostatCool { get; private set; }
        public bool ThermostatHeat { get; private set; }
        public bool ThermostatAuto { get; private set; }
        /// <summary>NaN when the pod reports no room temperature.</summary>
        public double CurrentTemperature { get; private set; }
        /// <summary>
        /// Empty when CurrentTemperature is NaN.
        /// </summary>
        public string CurrentTemperatureLabel { get; private set; }
        public bool HasHumidity { get; private set; }
        public string HumidityLabel { get; private set; }
        public bool HasClimateReact { get; private set; }
        public bool ClimateReactEnabled { get; private set; }
        public string TileIcon { get; private set; }
        public string TileStatus { get; private set; }
        public string ModeHeader { get; private set; }
        public IReadOnlyList<ButtonSlot> ModeButtons { get; private set; }
        public string FanHeader { get; private set; }
        public IReadOnlyList<ButtonSlot> FanButtons { get; private set; }

        /// <summary>Unidade da API ("C"/"F") para as unidades da plataforma.</summary>
        public static string ApiUnit(string temperatureUnits)
        {
            // Only "Fahrenheit", in any case, maps to "F"; anything else, null included, maps to
            // "C".
            return string.Equals(temperatureUnits, "Fahrenheit", StringComparison.OrdinalIgnoreCase) ? "F" : "C";
        }

        /// <summary>Converts between "C" and "F"; any other pair returns the value unchanged.</summary>
        internal static double Convert(double value, string fromUnit, string toUnit)
        {
            // 20 to "F" gives 20*9/5+32 = 68, and 68 from "F" gives (68-32)*5/9 = 20. A fromUnit
            // other than "F" is converted as Celsius whenever toUnit is "F".
            if (string.Equals(fromUnit, toUnit, StringComparison.OrdinalIgnoreCase)) return value;
            if (string.Equals(toUnit, "F", StringComparison.OrdinalIgnoreCase)) return value * 9 / 5 + 32;
            if (string.Equals(fromUnit, "F", StringComparison.OrdinalIgnoreCase)) return (value - 32) * 5 / 9;
            return value;
        }

        public static PodView From(SensiboPod pod, string temperatureUnits, Strings strings)
        {
            var unit = ApiUnit(temperatureUnits);
            var state = pod.AcState ?? new AcState();
            // The current mode's capabilities, or an empty set when the pod gives none for it.
            var caps = pod.CapabilitiesFor(state.Mode) ?? new ModeCapabilities();
            // One entry per mode in ModeOrder; these drive the Definition* members.
            var allCaps = pod.ModeOrder.Select(pod.CapabilitiesFor).ToList();
            // A target with no unit is taken to be in the platform unit already; 25 in "C" shown
            // in Fahrenheit becomes 77.
            var view = new PodView
            {
                TemperatureUnits = unit == "F" ? "Fahrenheit" : "Celsius",
                IsOn = state.On,
                HvacMode = state.On ? state.Mode : "off",
                FanLevel = state.FanLevel,
                Swing = state.Swing,
                ModeOptions = new[] { "off" }.Concat(pod.ModeOrder)
                    .Select(m => new OptionItem(m, strings.Mode(m))).ToList(),
                FanOptions = Options(caps.FanLevels, strings.FanLevel),
                SwingOptions = Options(caps.Swing, strings.Swing),
                DefinitionFanOptions = Options(allCaps.SelectMany(c => c.FanLevels).Distinct(), strings.FanLevel),
                DefinitionSwingOptions = Options(allCaps.SelectMany(c => c.Swing).Distinct(), strings.Swing),
                HasSetpoint = caps.HasTemperatures,
                Setpoint = state.TargetTemperature.HasValue
                    ? Convert(state.TargetTemperature.Value, state.TemperatureUnit ?? unit, unit) : 0,
                HasClimateReact = pod.HasClimateReact,
                ClimateReactEnabled = pod.ClimateReactEnabled,
                ModeHeader = strings.Label("lblMode"),
                FanHeader = strings.Label("lblFan"),
            };
            view.ThermostatCool = view.HvacMode == "cool";
            view.ThermostatHeat = view.HvacMode == "heat";
            view.ThermostatAuto = view.HvacMode == "auto";

            // Lows and highs come from every mode with temperatures: cool 18..30 and heat 10..30
            // give 10..30.
            var ranges = allCaps.Where(c => c.HasTemperatures).Select(c => Range(c, unit)).ToList();
            view.DefinitionSetpointMin = ranges.Count > 0 ? ranges.Min(r => r[0]) : 0;
            view.DefinitionSetpointMax = ranges.Count > 0 ? ranges.Max(r => r[1]) : 0;
            // When the current mode has no temperatures, the setpoint range falls back to the
            // range over all modes.
            var range = caps.HasTemperatures ? Range(caps, unit)
                : new[] { view.DefinitionSetpointMin, view.DefinitionSetpointMax };
            view.SetpointMin = range[0];
            view.SetpointMax = range[1];

            // The pod reports the room in Celsius; the value is converted to the platform unit.
            var room = pod.TemperatureCelsius.HasValue ? Convert(pod.TemperatureCelsius.Value, "C", unit) : double.NaN;
            view.CurrentTemperature = room;
            view.CurrentTemperatureLabel = double.IsNaN(room) ? string.Empty : Degrees(room, unit);
            view.HasHumidity = pod.Humidity.HasValue;
            // Rounds to a whole percent, so 45.6 gives "46%".
            view.HumidityLabel = pod.Humidity.HasValue
                ? pod.Humidity.Value.ToString("0", CultureInfo.InvariantCulture) + "%" : string.Empty;

            view.TileIcon = state.On && pod.IsAlive ? IconOn : IconOff;
            // An offline pod shows only the offline text. Otherwise the tile shows the mode's
            // label, followed by the setpoint only when the pod is on and the mode has one.
            view.TileStatus = !pod.IsAlive ? strings.DeviceOffline
                : strings.Mode(view.HvacMode) + (state.On && view.HasSetpoint ? " " + Degrees(view.Setpoint, unit) : string.Empty);
            // Fan buttons come from the current mode's FanOptions, not the all-mode definition
            // list.
            view.ModeButtons = Buttons(view.ModeOptions, view.HvacMode);
            view.FanButtons = Buttons(view.FanOptions, view.FanLevel);
            return view;
        }

        private static IReadOnlyList<OptionItem> Options(IEnumerable<string> values, Func<string, string> label)
        {
            return values.Select(v => new OptionItem(v, label(v))).ToList();
        }

        private static IReadOnlyList<ButtonSlot> Buttons(IEnumerable<OptionItem> options, string current)
        {
            return options.Select(o => new ButtonSlot(o.Value, o.Label, o.Value == current ? IconOn : IconOff)).ToList();
        }

        /// <summary>
        /// Ends of the mode's temperature list in the given unit, converted when the pod lists only
        /// the other unit.
        /// </summary>
        private static double[] Range(ModeCapabilities caps, string unit)
        {
            // TemperaturesFor may give the list kept under the other unit; the key holding that
            // same list object gives the unit it is in. The first and last entries are the ends:
            // 16..30 listed in "C" and shown in "F" gives 60.8..86.
            var values = caps.TemperaturesFor(unit);
            var listed = caps.Temperatures.First(kv => kv.Value == values).Key;
            return new[] { Convert(values[0], listed, unit), Convert(values[values.Count - 1], listed, unit) };
        }

        private static string Degrees(double value, string unit)
        {
            // "0.#" keeps at most one decimal and drops a zero one: 22.0 gives "22°C", 71.6 gives
            // "71.6°F".
            return value.ToString("0.#", CultureInfo.InvariantCulture) + "°" + unit;
        }
    }
}
