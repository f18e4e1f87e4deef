/*
 * Tests of the rules PodView and AcStateBuilder apply to a pod as polled.
 */
using System.Collections.Generic;
using System.Linq;
using EvvoNia.Sensibo.Core;
using Xunit;

namespace EvvoNia.Sensibo.Tests
{
    /// <summary>
    /// These tests use pods built in memory, with no driver and no network.
    /// </summary>
    public sealed class PodViewTests
    {
        /// <summary>A pod cooling at 24 °C, with a cool mode listing both units and a fan mode.</summary>
        private static SensiboPod Pod()
        {
            // The reading of 24.3 differs from the target of 24, so reading and setpoint can be
            // told apart in the labels.
            var pod = new SensiboPod
            {
                Id = "p1",
                IsAlive = true,
                TemperatureCelsius = 24.3,
                AcState = new AcState { On = true, Mode = "cool", TargetTemperature = 24, TemperatureUnit = "C", FanLevel = "low" },
            };
            // Cool lists its range in both units, which lets the Fahrenheit test use the pod's own
            // F values. Fan has no temperatures and no swing.
            var cool = new ModeCapabilities();
            cool.Temperatures["C"] = new List<double> { 16, 30 };
            cool.Temperatures["F"] = new List<double> { 61, 86 };
            cool.FanLevels.AddRange(new[] { "low", "high" });
            cool.Swing.Add("stopped");
            var fan = new ModeCapabilities();
            fan.FanLevels.AddRange(new[] { "high", "strong" });
            pod.Modes["cool"] = cool;
            pod.Modes["fan"] = fan;
            // ModeOrder fixes the order of mode options, and the view adds "off" ahead of them.
            pod.ModeOrder.AddRange(new[] { "cool", "fan" });
            return pod;
        }

        private static string[] Values(IEnumerable<OptionItem> options) => options.Select(o => o.Value).ToArray();

        [Fact]
        public void OptionsOfTheModeAndOfEveryMode()
        {
            var view = PodView.From(Pod(), "Celsius", Strings.English);

            // FanOptions hold only the current mode's levels, while the definition merges every
            // mode in first-seen order: low, high, strong. Only the active cool button gets the
            // regular icon.
            Assert.Equal(new[] { "off", "cool", "fan" }, Values(view.ModeOptions));
            Assert.Equal("Off", view.ModeOptions[0].Label);
            Assert.Equal(new[] { "low", "high" }, Values(view.FanOptions));
            Assert.Equal(new[] { "low", "high", "strong" }, Values(view.DefinitionFanOptions));
            Assert.Equal(new[] { "icClimateDisabled", "icClimateRegular", "icClimateDisabled" }, view.ModeButtons.Select(b => b.Icon));
            Assert.Equal("Cool 24°C", view.TileStatus);

            var fanMode = Pod();
            fanMode.AcState.Mode = "fan";
            view = PodView.From(fanMode, "Celsius", Strings.English);
            // Fan mode has no swing and no setpoint, yet the definition still carries cool's swing
            // list and its minimum of 16.
            Assert.Empty(view.SwingOptions);
            Assert.Equal(new[] { "stopped" }, Values(view.DefinitionSwingOptions));
            Assert.False(view.HasSetpoint);
            Assert.Equal(16, view.DefinitionSetpointMin);
        }

        [Fact]
        public void FahrenheitConvertsWhatThePodGivesInCelsius()
        {
            var view = PodView.From(Pod(), "Fahrenheit", Strings.English);
            // 24 °C × 9/5 + 32 = 75.2. The range is taken straight from the pod's F list, 61 to
            // 86. The reading 24.3 gives 75.74, shown to one decimal as 75.7.
            Assert.Equal(75.2, view.Setpoint, 6);
            Assert.Equal(new[] { 61.0, 86.0 }, new[] { view.SetpointMin, view.SetpointMax });
            Assert.Equal("75.7°F", view.CurrentTemperatureLabel);

            var celsiusOnly = Pod();
            celsiusOnly.Modes["cool"].Temperatures.Remove("F");
            view = PodView.From(celsiusOnly, "Fahrenheit", Strings.English);
            // Without an F list the C range is converted, so 16 becomes 60.8 and 30 becomes 86.
            // The values are rounded because the double arithmetic is not exact.
            Assert.Equal(new[] { 60.8, 86.0 }, new[] { view.SetpointMin, view.SetpointMax }.Select(v => System.Math.Round(v, 6)));
        }

        [Fact]
        public void MissingReadingsAndAnOfflinePod()
        {
            var pod = Pod();
            pod.TemperatureCelsius = null;
            pod.IsAlive = false;
            var view = PodView.From(pod, "Celsius", Strings.Portuguese);

            // A missing reading becomes NaN with an empty label, and an offline pod uses the
            // disabled icon and the offline text of the chosen language.
            Assert.True(double.IsNaN(view.CurrentTemperature));
            Assert.Equal("", view.CurrentTemperatureLabel);
            Assert.False(view.HasHumidity);
            Assert.Equal("icClimateDisabled", view.TileIcon);
            Assert.Equal(Strings.Portuguese.DeviceOffline, view.TileStatus);
        }

        [Fact]
        public void BuildersLeaveThePodAndConvertTheTarget()
        {
            var pod = Pod();

            // SetMode returns a new state: here off, with 24 °C converted to 75.2 °F. The pod's
            // own state is left unchanged, and choosing a real mode from that off state turns the
            // pod back on.
            var state = AcStateBuilder.SetMode(pod, "off", "F");

            Assert.False(state.On);
            Assert.Equal("F", state.TemperatureUnit);
            Assert.Equal(75.2, state.TargetTemperature.Value, 6);
            Assert.True(pod.AcState.On);
            Assert.Equal(24, pod.AcState.TargetTemperature);
            Assert.Equal("C", pod.AcState.TemperatureUnit);
            Assert.True(AcStateBuilder.SetMode(new SensiboPod { AcState = state }, "fan", "F").On);
        }
    }
}
