/*
 * Tests of the driver's jobs, through SensiboPlatformDriver as the host drives it: start it, read
 * the devices' properties and run their commands by id, against the Sensibo cloud stand-in on
 * loopback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using EvvoNia.Sensibo.CrestronDriver;
using SensiboCloud;
using Xunit;

namespace EvvoNia.Sensibo.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own cloud server, started
    /// here, and its own driver, and Dispose tears both down afterwards.
    /// </summary>
    public sealed class DriverTests : IDisposable
    {
        /// <summary>
        /// The local cloud server accepts only the API key "key", which is also the default that
        /// Start passes, so Start() connects and other keys are rejected.
        /// </summary>
        private readonly SensiboCloudServer _cloud = new SensiboCloudServer("key");
        /// <summary>
        /// This stays null until Start runs, which is why Dispose uses the null-conditional call.
        /// </summary>
        private SensiboPlatformDriver _platform;

        public DriverTests()
        {
            _cloud.Start();
        }

        public void Dispose()
        {
            _platform?.Dispose();
            _cloud.Dispose();
        }

        /// <summary>
        /// This is the live JSON of pod a1b2c3. Tests write into it to change what the next poll
        /// reports, and read it to see what the driver's commands sent.
        /// </summary>
        private JsonObject Living => _cloud.Pod("a1b2c3");

        /// <summary>
        /// The driver is built against the server's BaseUrl, and each test polls by calling
        /// RefreshAsync itself. A test that calls Start twice must dispose the first driver first,
        /// because this overwrites _platform.
        /// </summary>
        private async Task<IReadOnlyList<ReflectedAttributeDriverEntity>> Start(string apiKey = "key", string language = "en")
        {
            _platform = new SensiboPlatformDriver(new DriverImplementationResources(), AppContext.BaseDirectory,
                "test", apiKey, language, "Celsius", _cloud.BaseUrl, TimeSpan.FromHours(1));
            _platform.Start();
            // Awaiting the first poll here means Devices is filled before the test looks at it.
            // When the key is blank or wrong, Devices comes back empty.
            await _platform.RefreshAsync();
            return _platform.Devices;
        }

        /// <summary>
        /// This yields null when the property has no value, so comparisons against null-returning
        /// ids fail instead of throwing.
        /// </summary>
        private static object Value(ReflectedAttributeDriverEntity device, string id) => device.GetPropertyValue(id)?.Object;

        private static void Run(ReflectedAttributeDriverEntity device, string id, params string[] parameters)
        {
            // Each parameter is either "name=value" or a bare value that is stored under the name
            // "value". For example, "propertyName=isOn" gives {propertyName: isOn} and "false"
            // gives {value: false}. A repeated name makes ToDictionary throw.
            var named = parameters.Select(p => p.Split('=')).ToDictionary(p => p.Length > 1 ? p[0] : "value",
                p => new DriverEntityValue(p.Last()));
            Assert.True(device.ExecuteCommand(id, named));
        }

        private static void Eventually(Func<bool> condition)
        {
            // Commands reach the cloud asynchronously, so this polls up to 100 times at 50 ms,
            // about 5 s. The final check is repeated outside the loop so that a timeout fails the
            // test.
            for (var i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            Assert.True(condition());
        }

        [Fact]
        public async Task ConnectListsThePodsAsDevices()
        {
            var devices = await Start();

            Assert.Equal("Connected - 2 devices", _platform.Status);
            Assert.Equal(new object[] { "Living Room", "Bedroom" }, devices.Select(d => Value(d, "deviceLabel")));
            Assert.Equal("Cool 24°C", Value(devices[0], "tileStatus"));
            Assert.Equal("Humidity: 55%", Value(devices[0], "humidityLabel"));
            // The second pod is offline in the server's data, so its tile shows the offline text
            // instead of a mode and setpoint.
            Assert.Equal(false, Value(devices[1], "onlineIndicator:isOnline"));
            Assert.Equal("Sensibo offline", Value(devices[1], "tileStatus"));
        }

        [Fact]
        public async Task KeyProblemsShowInTheStatus()
        {
            Assert.Empty(await Start(" "));
            Assert.Equal("Enter the API key", _platform.Status);
            // The first driver is disposed before Start replaces it, because Dispose only reaches
            // the last one.
            _platform.Dispose();

            Assert.Empty(await Start("wrong"));
            Assert.Equal("Invalid API key", _platform.Status);
        }

        [Fact]
        public async Task APollBringsCloudChanges()
        {
            var device = (await Start())[0];
            // These edits to the cloud JSON stay invisible to the device until the RefreshAsync
            // below polls them.
            Living["measurements"]["temperature"] = 20.5;
            Living["acState"]["fanLevel"] = "high";
            Living["acState"]["mode"] = "fan";

            await _platform.RefreshAsync();

            Assert.Equal("20.5°C", Value(device, "currentTemperatureLabel"));
            Assert.Equal("fan", Value(device, "hvacMode"));
            // In fan mode the pod has no setpoint, and the fan slots take on the fan mode's
            // levels.
            Assert.Equal(false, Value(device, "hasSetpoint"));
            Assert.Equal("Strong", Value(device, "fanSlot4Label"));
            Assert.Equal("icClimateRegular", Value(device, "fanSlot3Icon"));
        }

        [Fact]
        public async Task PowerCommandsReachThePod()
        {
            var device = (await Start())[0];

            Run(device, "setIsOn", "false");
            // isOn changes on the device at once, before the cloud has it; the cloud side is then
            // awaited.
            Assert.Equal(false, Value(device, "isOn"));
            Eventually(() => !(bool)Living["acState"]["on"]);

            Run(device, "togglePower");
            Eventually(() => (bool)Living["acState"]["on"]);
        }

        [Fact]
        public async Task ModeSlotsSetTheModeAndAModeThePodLacksDoesNothing()
        {
            var devices = await Start();
            // The pod is switched off in the cloud and polled, so the mode command starts from an
            // off state.
            Living["acState"]["on"] = false;
            await _platform.RefreshAsync();

            // On Living, slot 3 both sets heat and turns the pod on. The Bedroom pod has no heat
            // mode, so modeHeat leaves it off and its cloud mode stays cool.
            Run(devices[0], "modeSlot3");
            Run(devices[1], "modeHeat");

            Eventually(() => (string)Living["acState"]["mode"] == "heat" && (bool)Living["acState"]["on"]);
            Assert.Equal("off", Value(devices[1], "hvacMode"));
            Assert.Equal("cool", (string)_cloud.Pod("d4e5f6")["acState"]["mode"]);
        }

        [Fact]
        public async Task FanSlotAndSwingReachThePod()
        {
            var device = (await Start())[0];

            Run(device, "fanSlot4");
            Eventually(() => (string)Living["acState"]["fanLevel"] == "high");
            Run(device, "setSwing", "rangeFull");
            Eventually(() => (string)Living["acState"]["swing"] == "rangeFull");
        }

        [Fact]
        public async Task SetpointPressesAreClampedAndSentOnce()
        {
            var device = (await Start())[0];

            // Starting from 24, up gives 25, 99 is clamped to the maximum of 30, and the next up
            // stays at 30. heatSetpoint shows the same 30 as the cool setpoint.
            Run(device, "setpointUp");
            Run(device, "setCoolSetpoint", "99");
            Run(device, "setpointUp");

            Assert.Equal(30.0, Value(device, "heatSetpoint"));
            // After 300 ms the cloud still holds the original 24, so the presses are not sent one
            // by one; only the final 30 arrives later.
            Thread.Sleep(300);
            Assert.Equal(24, (int)Living["acState"]["targetTemperature"]);
            Eventually(() => (int)Living["acState"]["targetTemperature"] == 30);

            // In fan mode setpointDown changes nothing, and coolSetpoint stays at 30.
            Living["acState"]["mode"] = "fan";
            await _platform.RefreshAsync();
            Run(device, "setpointDown");
            Assert.Equal(30.0, Value(device, "coolSetpoint"));
        }

        [Fact]
        public async Task ClimateReactReachesThePod()
        {
            var device = (await Start())[0];

            Run(device, "setClimateReactEnabled", "true");

            Eventually(() => (bool)Living["smartMode"]["enabled"]);
        }

        [Fact]
        public async Task ExtensionCommandsAndLabels()
        {
            var device = (await Start())[0];

            // uiDefinition is JSON text listing the command ids, and labels such as lblPower
            // follow the chosen language.
            Assert.Contains("\"modeSlot6\"", (string)Value(device, "extension:uiDefinition"));
            Assert.Equal("Power", Value(device, "lblPower"));
            // Extension commands take named parameters that pick the property or command they
            // forward to.
            Run(device, "extension:setPropertyValue", "propertyName=isOn", "value=false");
            Eventually(() => !(bool)Living["acState"]["on"]);
            Run(device, "extension:doCommand", "command=modeDry");
            Eventually(() => (string)Living["acState"]["mode"] == "dry");
        }

        [Fact]
        public async Task DefinitionsFollowThePodsCapabilities()
        {
            // The Bedroom pod offers only cool and fan, plus the added off, and its setpoint range
            // is 18 to 30 °C.
            var device = (await Start())[1];
            var hvacMode = device.GetPropertyDefinition("hvacMode");
            Assert.Equal(new[] { "off", "cool", "fan" }, hvacMode.AvailableValues.Select(v => v.Value));
            var setpoint = device.GetPropertyDefinition("autoSetpoint");
            Assert.Equal(new[] { 18.0, 30.0 }, new[] { setpoint.Range.Min, setpoint.Range.Max });
            Assert.Equal("Celsius", setpoint.Units);

            var raised = 0;
            device.DefinitionChanged += () => raised++;
            // A poll with unchanged capabilities raises no DefinitionChanged. Copying Living's
            // heat capabilities into the Bedroom pod raises it exactly once, and the range minimum
            // drops to 10.
            await _platform.RefreshAsync();
            Assert.Equal(0, raised);
            _cloud.Pod("d4e5f6")["remoteCapabilities"]["modes"]["heat"] = Living["remoteCapabilities"]["modes"]["heat"].DeepClone();
            await _platform.RefreshAsync();

            Assert.Equal(1, raised);
            Assert.Equal(10.0, device.GetPropertyDefinition("autoSetpoint").Range.Min);
            Assert.Contains("heat", device.GetPropertyDefinition("hvacMode").AvailableValues.Select(v => v.Value));
        }

        [Fact]
        public async Task ALostCloudRestoresTheReportedValueAndGoesOffline()
        {
            var device = (await Start())[0];
            // The server is gone before the command, so the local isOn=false reverts to true once
            // sending fails, and the next poll marks the driver unreachable and the pod offline.
            _cloud.Dispose();

            Run(device, "setIsOn", "false");
            Eventually(() => (bool)Value(device, "isOn"));

            await _platform.RefreshAsync();
            Assert.Equal("Sensibo cloud unreachable", _platform.Status);
            Assert.Equal(false, Value(device, "onlineIndicator:isOnline"));
        }

        [Fact]
        public async Task StopKeepsAPendingSetpointFromBeingSent()
        {
            var device = (await Start())[0];

            Run(device, "setpointDown");
            // Stop comes while the setpoint change is still waiting to be sent. After 1.5 s the
            // cloud still holds 24, and the device reports itself as not ready.
            _platform.Stop();
            Thread.Sleep(1500);

            Assert.Equal(24, (int)Living["acState"]["targetTemperature"]);
            Assert.Equal(false, Value(device, "readyIndicator:isReady"));
        }
    }
}
