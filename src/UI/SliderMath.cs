using System;
using System.Globalization;

namespace CyriBex.UI
{
    /// Slider values: snapping to the step, and the readout.
    public static class SliderMath
    {
        // Into min..max and onto the nearest step counted from min; a step of 0 or less leaves the
        // value free. NaN gives min.
        public static float Snap(float value, float min, float max, float step)
        {
            if (max < min) { float swap = min; min = max; max = swap; }
            if (float.IsNaN(value)) return min;
            value = Math.Max(min, Math.Min(max, value));
            if (step <= 0f) return value;
            double steps = Math.Round((value - min) / (double)step, MidpointRounding.AwayFromZero);
            // Rounded to the decimals of step and min so 0.1 steps give 0.3, not 0.30000001.
            double snapped = Math.Round(min + steps * step, Math.Max(Decimals(step), Decimals(Math.Abs(min))));
            return (float)Math.Max(min, Math.Min(max, snapped));
        }

        // As many decimals as the step has: step 0.25 shows 1.50, step 1 shows 2. A free slider
        // (step 0) shows the value's own, up to two: 0.5 shows 0.5.
        public static string Format(float value, float step)
        {
            int decimals = step > 0f ? Decimals(step) : Math.Min(2, Decimals(Math.Abs(value)));
            return value.ToString(decimals > 0 ? "F" + decimals : "0", CultureInfo.InvariantCulture);
        }

        // The zero label stands in for 0; a unit follows the number as given.
        public static string Label(float value, float step, string unit, string zero)
        {
            if (!string.IsNullOrEmpty(zero) && Math.Abs(value) < 1e-6f) return zero;
            return Format(value, step) + (unit ?? "");
        }

        // Wide enough for the widest readout the slider can show: either end, or the zero label.
        public static float ValueBoxWidth(float min, float max, float step, string unit, string zero, Func<string, float> measure)
        {
            if (step <= 0f) step = 0.01f;
            float width = Math.Max(measure(Label(min, step, unit, zero)), measure(Label(max, step, unit, zero)));
            if (!string.IsNullOrEmpty(zero)) width = Math.Max(width, measure(zero));
            return (float)Math.Ceiling(width);
        }

        // Up to four decimals, enough for any step the settings use.
        static int Decimals(float step)
        {
            if (!(step > 0f)) return 0;
            for (int decimals = 0; decimals < 4; decimals++)
            {
                double scaled = step * Math.Pow(10, decimals);
                if (Math.Abs(scaled - Math.Round(scaled)) < 1e-4) return decimals;
            }
            return 4;
        }
    }

    /// <summary>
    /// One pointer's drag on a slider. While it is held, outside assignments wait, and the value
    /// reported at the end is either where the drag left it or, when the slider stopped taking
    /// input meanwhile, the value it had before.
    /// </summary>
    public sealed class SliderDrag
    {
        int _pointer;
        float _before;

        public bool Active { get; private set; }

        // Only one drag at a time.
        public bool Begin(int pointer, float value)
        {
            if (Active) return false;
            Active = true;
            _pointer = pointer;
            _before = value;
            return true;
        }

        public bool Owns(int pointer) { return Active && _pointer == pointer; }

        // An assignment during a drag is kept as the value to go back to and not shown.
        public bool AcceptRefresh(float value)
        {
            if (!Active) return true;
            _before = value;
            return false;
        }

        // True when the drag changed the value and it is to be reported; restored is the value to
        // show.
        public bool End(float value, bool interactable, out float restored)
        {
            if (!Active) { restored = value; return false; }
            Active = false;
            restored = interactable ? value : _before;
            return interactable && value != _before;
        }
    }
}
