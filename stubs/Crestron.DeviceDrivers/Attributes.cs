/*
 * Stand-in of the controller's driver SDK, not the real one: the attributes that mark an entity's
 * properties, commands and their parameters, read by ReflectedAttributeDriverEntity.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    /// <summary>
    /// Plain attribute classes holding settable values with no logic; AttributeUsage limits each to
    /// properties, methods, parameters, or enums and classes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public DriverEntityValueType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
        public string FriendlyName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class EntityParameterAttribute : Attribute
    {
        public string Id { get; set; }
        public DriverEntityValueType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Class)]
    public sealed class EntityDataTypeAttribute : Attribute
    {
        public string Id { get; set; }
    }
}
