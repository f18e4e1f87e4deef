/*
 * The label properties of the extension UI: one read-only text property per Strings.LabelIds id,
 * whose value is read from the platform's current Strings each time, so the labels follow the
 * language.
 */
using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Sensibo.Core;

namespace EvvoNia.Sensibo.CrestronDriver
{
    internal static class LabelProperties
    {
        public static void Register(Action<string, PropertyInstance> addProperty, Func<Strings> strings)
        {
            var metadata = new DriverEntityPropertyMetadata(true, true, false);
            foreach (var id in Strings.LabelIds)
            {
                addProperty(id, new DelegatePropertyInstance(
                    DriverEntityPropertyDefinition.Create(DriverEntityValueType.String, DriverEntityValueType.None),
                    metadata,
                    (instance, _) => new DriverEntityValue(strings().Label(id))));
            }
        }

        public static void NotifyAll(Action<string, DriverEntityValue> notify, Strings strings)
        {
            foreach (var id in Strings.LabelIds)
            {
                notify(id, new DriverEntityValue(strings.Label(id)));
            }
        }
    }
}
