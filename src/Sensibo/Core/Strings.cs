/*
 * Supplies the driver's user-facing texts in Portuguese or English from two shared instances,
 * picked by For from a language tag. Labels, modes, fan levels and swing positions each map a
 * label id or API value to text. Unknown values fall back to the id itself or to a title-cased API
 * value, so values the tables lack still show something readable. In the fan and swing tables the
 * Portuguese text sits at index 0 and the English text at index 1.
 */
using System;
using System.Collections.Generic;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>Textos da interface do driver (pt-BR com fallback en-US).</summary>
    public sealed class Strings
    {
        /// <summary>
        /// These two instances are the only ones, since the constructor is private, and neither
        /// changes after creation.
        /// </summary>
        public static readonly Strings Portuguese = new Strings(true);
        public static readonly Strings English = new Strings(false);
        private readonly bool _pt;

        /// <summary>Ids dos rótulos da interface.</summary>
        public static readonly string[] LabelIds = new[]
        {
            "lblPower", "lblMode", "lblFan", "lblSwing", "lblClimateReact", "lblHumidity",
            "lblRoomTemperature", "lblStatus", "lblRefresh", "lblRefreshAction", "lblDevices",
            "lblPlatformTitle", "lblLicense", "lblCheckLicense"
        };

        /// <summary>
        /// Keys are matched case-insensitively, so "AUTO" and "auto" give the same text.
        /// </summary>
        private static readonly Dictionary<string, string[]> FanNames = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "auto", new[] { "Automático", "Auto" } },            { "quiet", new[] { "Silencioso", "Quiet" } },
            { "low", new[] { "Baixa", "Low" } },                   { "medium_low", new[] { "Média baixa", "Medium low" } },
            { "medium", new[] { "Média", "Medium" } },             { "medium_high", new[] { "Média alta", "Medium high" } },
            { "high", new[] { "Alta", "High" } },                  { "strong", new[] { "Turbo", "Strong" } }
        };

        /// <summary>
        /// Used only by Swing. Keys are the camelCase API values, also matched case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string[]> SwingNames = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "stopped", new[] { "Parado", "Stopped" } },          { "fixedTop", new[] { "Fixo em cima", "Fixed top" } },
            { "fixedMiddleTop", new[] { "Fixo meio-cima", "Fixed middle top" } },
            { "fixedMiddle", new[] { "Fixo no meio", "Fixed middle" } },
            { "fixedMiddleBottom", new[] { "Fixo meio-baixo", "Fixed middle bottom" } },
            { "fixedBottom", new[] { "Fixo embaixo", "Fixed bottom" } },
            { "rangeTop", new[] { "Oscilar em cima", "Swing top" } },
            { "rangeMiddle", new[] { "Oscilar no meio", "Swing middle" } },
            { "rangeBottom", new[] { "Oscilar embaixo", "Swing bottom" } },
            { "rangeFull", new[] { "Oscilar", "Swing" } },
            { "horizontal", new[] { "Horizontal", "Horizontal" } },
            { "both", new[] { "Vertical e horizontal", "Both" } }
        };

        private Strings(bool portuguese) { _pt = portuguese; }

        public static Strings For(string language)
        {
            // Any tag starting with "en" (such as "en", "en-US" or "EN-gb") selects English; null,
            // empty and every other language select Portuguese.
            return language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Portuguese;
        }

        /// <summary>
        /// Unknown ids come back unchanged, so a label without a translation shows its raw id.
        /// "lblClimateReact" and "lblPlatformTitle" return the same text in both languages.
        /// </summary>
        public string Label(string id)
        {
            switch (id)
            {
                case "lblPower": return _pt ? "Ligado" : "Power";
                case "lblMode": return _pt ? "Modo" : "Mode";
                case "lblFan": return _pt ? "Ventilação" : "Fan";
                case "lblSwing": return _pt ? "Aletas" : "Swing";
                case "lblClimateReact": return "Climate React";
                case "lblHumidity": return _pt ? "Umidade" : "Humidity";
                case "lblRoomTemperature": return _pt ? "Temperatura ambiente" : "Room temperature";
                case "lblStatus": return _pt ? "Status" : "Status";
                case "lblRefresh": return _pt ? "Sincronizar" : "Synchronize";
                case "lblRefreshAction": return _pt ? "Atualizar" : "Refresh";
                case "lblDevices": return _pt ? "Dispositivos" : "Devices";
                case "lblPlatformTitle": return "Sensibo Cloud";
                case "lblLicense": return _pt ? "Licença" : "License";
                case "lblCheckLicense": return _pt ? "Verificar" : "Check";
                default: return id;
            }
        }

        public string Mode(string mode)
        {
            // A null mode is switched on as an empty string and then reaches Title, which returns
            // "".
            switch ((mode ?? "").ToLowerInvariant())
            {
                case "off": return _pt ? "Desligado" : "Off";
                case "cool": return _pt ? "Frio" : "Cool";
                case "heat": return _pt ? "Calor" : "Heat";
                case "auto": return _pt ? "Automático" : "Auto";
                case "dry": return _pt ? "Desumidificar" : "Dry";
                case "fan": return _pt ? "Ventilar" : "Fan";
                // Unlisted modes are title-cased, so "some_mode" shows as "Some mode".
                default: return Title(mode);
            }
        }

        public string FanLevel(string value) { return Lookup(FanNames, value); }
        public string Swing(string value) { return Lookup(SwingNames, value); }

        public string Connected(int count)
        {
            // Only a count of exactly 1 takes the singular, so 0 gives "Conectado - 0
            // dispositivos".
            if (_pt) return count == 1 ? "Conectado - 1 dispositivo" : "Conectado - " + count + " dispositivos";
            return count == 1 ? "Connected - 1 device" : "Connected - " + count + " devices";
        }

        public string NotConfigured { get { return _pt ? "Informe a API Key" : "Enter the API key"; } }
        public string Connecting { get { return _pt ? "Conectando..." : "Connecting..."; } }
        public string InvalidApiKey { get { return _pt ? "API Key inválida" : "Invalid API key"; } }
        public string CloudOffline { get { return _pt ? "Sem conexão com a nuvem Sensibo" : "Sensibo cloud unreachable"; } }
        public string RateLimited { get { return _pt ? "Limite de requisições da Sensibo atingido" : "Sensibo rate limit reached"; } }
        public string LicenseInvalid { get { return _pt ? "Licença inválida ou teste expirado" : "License invalid or trial expired"; } }
        public string DeviceOffline { get { return _pt ? "Sensibo offline" : "Sensibo offline"; } }

        private string Lookup(Dictionary<string, string[]> names, string value)
        {
            string[] pair;
            // Null and unknown values skip the table and go to Title.
            if (value != null && names.TryGetValue(value, out pair)) return _pt ? pair[0] : pair[1];
            return Title(value);
        }

        /// <summary>
        /// Null and empty values both give "". Otherwise underscores become spaces and only the
        /// first character is upper-cased with the invariant culture. So "medium_low" gives "Medium
        /// low" and "fixedTop" gives "FixedTop".
        /// </summary>
        private static string Title(string value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            var text = value.Replace('_', ' ');
            return char.ToUpper(text[0], System.Globalization.CultureInfo.InvariantCulture) + text.Substring(1);
        }
    }
}
