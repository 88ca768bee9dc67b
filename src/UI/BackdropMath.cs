using System.Collections.Generic;

namespace CyriBex.UI
{
    // The shell backdrop's alpha and stacking rules as pure functions. Each open window
    // reports its own dim request, and the drawn alpha is the theme's share of the most
    // demanding request.
    public static class BackdropMath
    {
        public const float Full = 1f;
        public const float None = 0f;   // a modal that asks for no dim of its own

        // The theme owns how strongly the scrim shows at all; a window owns how much dim
        // it asks for. Out-of-range asks are clamped.
        public static float Alpha(float theme, IList<float> requests)
        {
            // With no requests the alpha is zero. For example, theme 0.8 with requests 0.5 and 1.4
            // gives 0.8 × 1 = 0.8.
            float loudest = 0f;
            if (requests != null) foreach (float request in requests)
                loudest = System.Math.Max(loudest, Clamp01(request));
            return Clamp01(theme) * loudest;
        }

        // Any nonzero request is a modal ask; zero is a scrim that dims nothing.
        public static bool Modal(float request) { return request > 0f; }

        // Blocking is asked across every open window, not of the topmost alone.
        public static bool BlocksInput(IList<float> requests)
        {
            if (requests != null) foreach (float request in requests)
                if (Modal(request)) return true;
            return false;
        }

        // A click outside closes the topmost window only when that window is modal.
        // Out-of-range indices are treated as no window.
        public static bool ClosesOnOutsideClick(IList<int> order, IList<float> requests)
        {
            int top = Top(order);
            // An empty order gives -1 and so false, as does a top index past the end of requests.
            return top >= 0 && requests != null && top < requests.Count && Modal(requests[top]);
        }

        // The most recently opened window draws last and so sits on top; -1 on no order.
        public static int Top(IList<int> order)
        {
            int top = -1;
            if (order == null) return top;
            for (int i = 0; i < order.Count; i++)
                if (top < 0 || order[i] > order[top]) top = i;
            return top;
        }

        // Only visible scrim geometry consumes clicks.
        public static bool Blocks(float alpha) { return alpha > 0f; }

        // The oldest open window that asked for a scrim; -1 when there is none.
        public static int Behind(IList<int> order, IList<float> requests)
        {
            int behind = -1;
            if (order == null || requests == null) return behind;
            for (int i = 0; i < order.Count && i < requests.Count; i++)
            {
                // Zero and negative requests are skipped alike.
                if (requests[i] <= 0) continue; // transparent scrims own no backdrop
                if (behind < 0 || order[i] < order[behind]) behind = i;
            }
            return behind;
        }

        static float Clamp01(float v) { return v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
