/*
 * Stand-in of the controller's driver SDK, not the real one: the value, definition and logging
 * types that the driver's files call, written from those callers. Loggers write lines to the
 * console.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Logging;

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    /// <summary>
    /// Value, range, label, definition and metadata types store what their constructors or Create
    /// receive, with no validation; Create turns a null availableValues into an empty array.
    /// DriverEntityValue tags its object with the type of the constructor used, and its ToString
    /// formats with the invariant culture. DriverImplementationResources gives two loggers, named
    /// driver and init.
    /// </summary>
    public enum DriverEntityValueType
    {
        None,
        Boolean,
        Number,
        String,
    }

    /// <summary>One value of a property or a command parameter.</summary>
    public struct DriverEntityValue
    {
        public DriverEntityValue(bool value) : this(DriverEntityValueType.Boolean, value) { }
        public DriverEntityValue(double value) : this(DriverEntityValueType.Number, value) { }
        public DriverEntityValue(string value) : this(DriverEntityValueType.String, value) { }

        private DriverEntityValue(DriverEntityValueType type, object value)
        {
            Type = type;
            Object = value;
        }

        public DriverEntityValueType Type { get; }
        public object Object { get; }

        public override string ToString()
        {
            return Convert.ToString(Object, CultureInfo.InvariantCulture);
        }
    }

    public sealed class DriverEntityValueRange
    {
        public DriverEntityValueRange(double min, double max, double step)
        {
            Min = min;
            Max = max;
            Step = step;
        }

        public double Min { get; }
        public double Max { get; }
        public double Step { get; }
    }

    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string localizedText)
        {
            Text = text;
            LocalizedText = localizedText;
        }

        public string Text { get; }
        public string LocalizedText { get; }
    }

    /// <summary>One choice of a property that takes a value from a list.</summary>
    public sealed class DriverEntityAvailableValue
    {
        public DriverEntityAvailableValue(string value, DriverEntityLocalizedString label, bool isDefault)
        {
            Value = value;
            Label = label;
            IsDefault = isDefault;
        }

        public string Value { get; }
        public DriverEntityLocalizedString Label { get; }
        public bool IsDefault { get; }
    }

    public sealed class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition() { }

        public DriverEntityValueType Type { get; private set; }
        public DriverEntityValueType ItemType { get; private set; }
        public string DataTypeId { get; private set; }
        public DriverEntityLocalizedString FriendlyName { get; private set; }
        public DriverEntityValueRange Range { get; private set; }
        public string Units { get; private set; }
        public IReadOnlyList<DriverEntityAvailableValue> AvailableValues { get; private set; }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType itemType,
            string dataTypeId = null, DriverEntityLocalizedString friendlyName = null, DriverEntityValueRange range = null,
            string units = null, DriverEntityAvailableValue[] availableValues = null)
        {
            return new DriverEntityPropertyDefinition
            {
                Type = type,
                ItemType = itemType,
                DataTypeId = dataTypeId,
                FriendlyName = friendlyName,
                Range = range,
                Units = units,
                AvailableValues = availableValues ?? new DriverEntityAvailableValue[0],
            };
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool isReadable, bool isNotifiable, bool isSettable)
        {
            IsReadable = isReadable;
            IsNotifiable = isNotifiable;
            IsSettable = isSettable;
        }

        public bool IsReadable { get; }
        public bool IsNotifiable { get; }
        public bool IsSettable { get; }
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Logging
{
    public enum LogEntryLevel
    {
        Debug,
        Info,
        Warning,
        Error,
    }

    /// <summary>Writes each entry as one console line, prefixed by the logger's name.</summary>
    public sealed class DriverControllerLogger
    {
        private readonly string _name;

        public DriverControllerLogger(string name) { _name = name; }

        public void Log(LogEntryLevel level, string message)
        {
            Console.WriteLine("[" + _name + "] " + level + ": " + message);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    /// <summary>What the host hands a driver: its loggers.</summary>
    public sealed class DriverImplementationResources
    {
        public DriverControllerLogger Logger { get; } = new DriverControllerLogger("driver");
        public DriverControllerLogger InitLogger { get; } = new DriverControllerLogger("init");
    }
}
