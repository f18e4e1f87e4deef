/*
 * Builds the acState the driver posts for one command, from the pod as last polled. Each method
 * works on a clone of the pod's state (or a new one), so the pod itself never changes, and sets the
 * state's temperature unit to the one asked, converting the target when it was in the other unit.
 */
using System;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>Monta o acState de cada comando.</summary>
    public static class AcStateBuilder
    {
        public static AcState SetPower(SensiboPod pod, bool on, string unit) => From(pod, unit, s => s.On = on);

        /// <summary>"off" turns the pod off; any other mode turns it on in that mode.</summary>
        public static AcState SetMode(SensiboPod pod, string mode, string unit) => From(pod, unit, s =>
        {
            s.On = mode != "off";
            if (s.On) s.Mode = mode;
        });

        public static AcState SetFanLevel(SensiboPod pod, string fanLevel, string unit) => From(pod, unit, s => s.FanLevel = fanLevel);

        public static AcState SetSwing(SensiboPod pod, string swing, string unit) => From(pod, unit, s => s.Swing = swing);

        public static AcState SetTarget(SensiboPod pod, double target, string unit) => From(pod, unit, s => s.TargetTemperature = target);

        private static AcState From(SensiboPod pod, string unit, Action<AcState> change)
        {
            var state = pod.AcState == null ? new AcState() : pod.AcState.Clone();
            if (state.TargetTemperature.HasValue && state.TemperatureUnit != null)
            {
                state.TargetTemperature = PodView.Convert(state.TargetTemperature.Value, state.TemperatureUnit, unit);
            }
            state.TemperatureUnit = unit;
            change(state);
            return state;
        }
    }
}
