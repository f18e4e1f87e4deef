/*
 * Builds the acState the driver posts for one command, from the pod as last polled. Each method
 * works on a clone of the pod's state (or a new one), so the pod itself never changes, and sets the
 * state's temperature unit to the one asked, converting the target when it was in the other unit.
 */
namespace EvvoNia.Sensibo.Core
{
    /// <summary>Monta o acState de cada comando.</summary>
    public static class AcStateBuilder
    {
        public static AcState SetPower(SensiboPod pod, bool on, string unit)
        {
            var state = From(pod, unit);
            state.On = on;
            return state;
        }

        /// <summary>"off" turns the pod off; any other mode turns it on in that mode.</summary>
        public static AcState SetMode(SensiboPod pod, string mode, string unit)
        {
            var state = From(pod, unit);
            if (mode == "off")
            {
                state.On = false;
            }
            else
            {
                state.On = true;
                state.Mode = mode;
            }
            return state;
        }

        public static AcState SetFanLevel(SensiboPod pod, string fanLevel, string unit)
        {
            var state = From(pod, unit);
            state.FanLevel = fanLevel;
            return state;
        }

        public static AcState SetSwing(SensiboPod pod, string swing, string unit)
        {
            var state = From(pod, unit);
            state.Swing = swing;
            return state;
        }

        public static AcState SetTarget(SensiboPod pod, double target, string unit)
        {
            var state = From(pod, unit);
            state.TargetTemperature = target;
            return state;
        }

        private static AcState From(SensiboPod pod, string unit)
        {
            var state = pod.AcState == null ? new AcState() : pod.AcState.Clone();
            if (state.TargetTemperature.HasValue && state.TemperatureUnit != null)
            {
                state.TargetTemperature = PodView.Convert(state.TargetTemperature.Value, state.TemperatureUnit, unit);
            }
            state.TemperatureUnit = unit;
            return state;
        }
    }
}
