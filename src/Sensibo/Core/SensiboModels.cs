/*
 * Holds the state and capabilities the cloud reports for each pod and builds them from parsed JSON
 * dictionaries. SensiboPod.FromJson reads one pod: it creates an AcState for the current settings
 * and one ModeCapabilities per entry under remoteCapabilities.modes. CapabilitiesFor then picks
 * the entry for a mode, so AcState.ToJson can drop every setting that mode does not list before
 * the client posts it. Parsing tolerates missing sections, leaving nulls, empty lists or defaults
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>Estado de operação de uma A/C Sensibo (acState na API v2).</summary>
    public sealed class AcState
    {
        /// <summary>
        /// False whenever "on" is missing or not true.
        /// </summary>
        public bool On { get; set; }
        public string Mode { get; set; }
        /// <summary>
        /// Null when the JSON carries no targetTemperature, and then ToJson omits both temperature
        /// fields.
        /// </summary>
        public double? TargetTemperature { get; set; }
        public string TemperatureUnit { get; set; }
        public string FanLevel { get; set; }
        public string Swing { get; set; }
        public string HorizontalSwing { get; set; }
        public string Light { get; set; }

        /// <summary>
        /// A shallow copy is enough: every property is a value type or an immutable string, so
        /// edits to the copy never reach the original.
        /// </summary>
        public AcState Clone() { return (AcState)MemberwiseClone(); }

        /// <summary>
        /// Returns null for a null object, which GetPodAsync and SetAcStateAsync pass straight back
        /// to their callers.
        /// </summary>
        public static AcState FromJson(Dictionary<string, object> json)
        {
            if (json == null) return null;
            return new AcState
            {
                On = JsonExtensions.Bool(json, "on") == true,
                Mode = JsonExtensions.Str(json, "mode"),
                TargetTemperature = JsonExtensions.Num(json, "targetTemperature"),
                TemperatureUnit = JsonExtensions.Str(json, "temperatureUnit"),
                FanLevel = JsonExtensions.Str(json, "fanLevel"),
                Swing = JsonExtensions.Str(json, "swing"),
                HorizontalSwing = JsonExtensions.Str(json, "horizontalSwing"),
                Light = JsonExtensions.Str(json, "light")
            };
        }

        /// <summary>Payload para POST /pods/{id}/acStates.<param name="caps">Ao informar, omite
        /// campos fora da capacidade do modo (ex.: "quiet" não existe em todo modelo).</param></summary>
        public Dictionary<string, object> ToJson(ModeCapabilities caps)
        {
            // "on" is always sent, even when every other field is filtered out.
            var d = new Dictionary<string, object> { { "on", On } };
            if (!string.IsNullOrEmpty(Mode)) d["mode"] = Mode;
            // With caps given, a mode without temperature lists drops both targetTemperature and
            // temperatureUnit. The value itself is never checked against the allowed list.
            bool tempOk = caps == null || caps.Temperatures.Count > 0;
            if (TargetTemperature.HasValue && tempOk)
            {
                var t = TargetTemperature.Value;
                // 23 vai como inteiro JSON; 22.5 como decimal
                d["targetTemperature"] = Math.Abs(t - Math.Round(t)) < 1e-9 ? (object)(int)Math.Round(t) : t;
                if (!string.IsNullOrEmpty(TemperatureUnit)) d["temperatureUnit"] = TemperatureUnit;
            }
            // These checks use case-sensitive List.Contains, unlike the case-insensitive mode and
            // unit keys. A FanLevel of "Quiet" is dropped when the caps list "quiet".
            if (!string.IsNullOrEmpty(FanLevel) && (caps == null || caps.FanLevels.Contains(FanLevel))) d["fanLevel"] = FanLevel;
            if (!string.IsNullOrEmpty(Swing) && (caps == null || caps.Swing.Contains(Swing))) d["swing"] = Swing;
            if (!string.IsNullOrEmpty(HorizontalSwing) && (caps == null || caps.HorizontalSwing.Contains(HorizontalSwing))) d["horizontalSwing"] = HorizontalSwing;
            if (!string.IsNullOrEmpty(Light) && (caps == null || caps.Light.Contains(Light))) d["light"] = Light;
            return d;
        }
    }

    /// <summary>Capacidades por modo (remoteCapabilities.modes) de um Pod.</summary>
    public sealed class ModeCapabilities
    {
        /// <summary>Temperaturas por unidade ("C"/"F"); valores aceitos pela API.</summary>
        public Dictionary<string, List<double>> Temperatures { get; } = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These lists start empty; FromJson replaces them with whatever JsonExtensions.StrList
        /// returns for each key.
        /// </summary>
        public List<string> FanLevels { get; private set; } = new List<string>();
        public List<string> Swing { get; private set; } = new List<string>();
        public List<string> HorizontalSwing { get; private set; } = new List<string>();
        public List<string> Light { get; private set; } = new List<string>();

        /// <summary>False para modos sem controle de temperatura (ex.: "fan").</summary>
        public bool HasTemperatures { get { return Temperatures.Count > 0; } }

        /// <summary>Lista de temperaturas na unidade pedida, com fallback para a unidade disponível.</summary>
        public IReadOnlyList<double> TemperaturesFor(string unit)
        {
            List<double> values;
            // A null unit means "C", and the keys match case-insensitively, so "c" finds "C".
            if (Temperatures.TryGetValue(unit ?? "C", out values) && values.Count > 0) return values;
            // Falls back to the first non-empty list in dictionary order. Asking for "F" on a pod
            // that lists only "C" returns Celsius values, so the caller cannot assume the unit it
            // asked for. Returns an empty list when no unit has values.
            return Temperatures.Values.FirstOrDefault(v => v.Count > 0) ?? new List<double>();
        }

        /// <summary>
        /// A null object yields empty capabilities with HasTemperatures false, which ToJson treats
        /// as "no temperature in this mode".
        /// </summary>
        public static ModeCapabilities FromJson(Dictionary<string, object> json)
        {
            var r = new ModeCapabilities();
            if (json == null) return r;
            var temps = JsonExtensions.Obj(json, "temperatures");
            if (temps != null)
                foreach (var kv in temps)
                {
                    var values = JsonExtensions.Arr(kv.Value as Dictionary<string, object>, "values");
                    if (values == null) continue;
                    // Only entries the parser produced as double are kept; they are de-duplicated
                    // and sorted ascending, so [18, 16, 18] becomes [16, 18].
                    var list = values.OfType<double>().Distinct().OrderBy(v => v).ToList();
                    // Units with no usable values are left out, which keeps HasTemperatures false
                    // for them.
                    if (list.Count > 0) r.Temperatures[kv.Key] = list;
                }
            r.FanLevels = JsonExtensions.StrList(json, "fanLevels");
            r.Swing = JsonExtensions.StrList(json, "swing");
            r.HorizontalSwing = JsonExtensions.StrList(json, "horizontalSwing");
            r.Light = JsonExtensions.StrList(json, "light");
            return r;
        }
    }

    /// <summary>Sensibo Pod — unidade de climatização.</summary>
    public sealed class SensiboPod
    {
        public string Id { get; set; }
        public string RoomName { get; set; }
        public string ProductModel { get; set; }
        public string MacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        /// <summary>
        /// Defaults to true when connectionStatus or its isAlive flag is missing.
        /// </summary>
        public bool IsAlive { get; set; }
        public double? TemperatureCelsius { get; set; }
        public double? Humidity { get; set; }
        public AcState AcState { get; set; }
        /// <summary>Modos suportados pelo controle remoto do Pod, na ordem do JSON.</summary>
        public Dictionary<string, ModeCapabilities> Modes { get; } = new Dictionary<string, ModeCapabilities>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the modes in the order the JSON object enumerated them, which the Modes dictionary
        /// does not promise.
        /// </summary>
        public List<string> ModeOrder { get; } = new List<string>();
        public bool HasClimateReact { get; set; }
        public bool ClimateReactEnabled { get; set; }

        /// <summary>
        /// Returns null for a null or unknown mode, and passing that null to AcState.ToJson turns
        /// filtering off.
        /// </summary>
        public ModeCapabilities CapabilitiesFor(string mode)
        {
            ModeCapabilities caps;
            return mode != null && Modes.TryGetValue(mode, out caps) ? caps : null;
        }

        public static SensiboPod FromJson(Dictionary<string, object> json)
        {
            if (json == null) return null;
            var pod = new SensiboPod
            {
                Id = JsonExtensions.Str(json, "id"),
                RoomName = JsonExtensions.Str(JsonExtensions.Obj(json, "room"), "name"),
                ProductModel = JsonExtensions.Str(json, "productModel"),
                MacAddress = JsonExtensions.Str(json, "macAddress"),
                FirmwareVersion = JsonExtensions.Str(json, "firmwareVersion"),
                IsAlive = JsonExtensions.Bool(JsonExtensions.Obj(json, "connectionStatus"), "isAlive") ?? true,
                AcState = AcState.FromJson(JsonExtensions.Obj(json, "acState"))
            };
            var m = JsonExtensions.Obj(json, "measurements");
            pod.TemperatureCelsius = JsonExtensions.Num(m, "temperature");
            pod.Humidity = JsonExtensions.Num(m, "humidity");
            var modes = JsonExtensions.Obj(JsonExtensions.Obj(json, "remoteCapabilities"), "modes");
            if (modes != null)
                foreach (var kv in modes)
                {
                    // Two keys differing only in case overwrite one Modes entry but are both added
                    // to ModeOrder.
                    pod.Modes[kv.Key] = ModeCapabilities.FromJson(kv.Value as Dictionary<string, object>);
                    pod.ModeOrder.Add(kv.Key);
                }
            var smart = JsonExtensions.Obj(json, "smartMode");
            // True whenever a smartMode object exists, even if it is disabled.
            pod.HasClimateReact = smart != null;
            pod.ClimateReactEnabled = JsonExtensions.Bool(smart, "enabled") == true;
            return pod;
        }
    }
}
