/*
 * Stateless rules for the title-screen party: seat counts and layout spots, ground tests for
 * standing and bench placement, easing and arrival timing, camera-pause and click tests, name
 * label sizing and overlap lifting, and which members sit in which seats. Callers pass in
 * measurements and lists and get back booleans, numbers or new arrays. Seat and Reuse match
 * members through an optional equality delegate and fall back to reference identity when it is
 * null.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class TitlePartyRules
    {
        /// <summary>
        /// Seat never fills more seats than this; with fewer members in the order, every member
        /// gets a seat.
        /// </summary>
        public const int Seats = 5;
        public const int BenchSeats = 4;
        /// <summary>
        /// Smallest Y component of the surface normal that Level accepts as flat ground.
        /// </summary>
        public const float LevelNormal = 0.9f;
        /// <summary>
        /// Largest height difference between ground and anchor, up or down, that Level accepts.
        /// </summary>
        public const float LevelBand = 0.4f;
        /// <summary>
        /// GroundRetryOpen allows retries only in the first six seconds, and GroundRetryDue spaces
        /// them a quarter second apart.
        /// </summary>
        public const float GroundRetrySeconds = 6f;
        public const float GroundRetryInterval = 0.25f;
        /// <summary>
        /// EaseSeconds uses this duration until the party has arrived.
        /// </summary>
        public const float EntrySeconds = 1.5f;
        // A swap glides in place once the party has arrived.
        public const float GlideSeconds = 0.45f;
        /// <summary>
        /// Arrived latches true once the remaining distance is at most this.
        /// </summary>
        public const float ArriveDistance = 0.2f;
        public const float LightHeight = 4.2f;
        public const float LightForward = 1.4f;
        public const float LightAim = 1.1f;
        public const float LightIntensity = 1.6f;
        public const float LightRange = 9f;
        public const float LightAngle = 36f;
        public const float LightRed = 1f;
        public const float LightGreen = 0.8f;
        public const float LightBlue = 0.58f;
        public const float NameHeight = 2f;
        public const float NameSize = 18f;
        public const float ChosenNameSize = 24f;
        public const float UnderlineHeight = 2f;
        public const float UnderlineGap = 1f;
        public const float NameGap = 4f;
        private const float LiftTolerance = 0.01f;
        public const float ClickReach = 10f;
        public const double GlideWaitSeconds = 0.35;
        /// <summary>
        /// A ground-plane offset with two coordinates, Right (sideways) and Away (depth). To
        /// returns the straight-line distance between two spots: from (3, 0) to (0, 4) it is 5.
        /// </summary>
        public readonly struct Spot
        {
            public readonly float Right;
            public readonly float Away;

            public Spot(float right, float away)
            {
                Right = right;
                Away = away;
            }

            public float To(Spot other)
            {
                var sideways = Right - other.Right;
                var depth = Away - other.Away;
                return (float)System.Math.Sqrt(sideways * sideways + depth * depth);
            }
        }

        // The two places besides the camp, flanking it.
        public static Spot BenchCenter(int index) => new Spot(index == 0 ? -1.8f : 1.8f, -1.2f);

        /// <summary>
        /// Centred and further back (-3.2) than the two bench spots (-1.2).
        /// </summary>
        public static Spot StandingSpot => new Spot(0f, -3.2f);

        // Standing keeps both ends on one level shelf.
        public static bool SupportsStanding(float low, float high, float anchorY, float normalY) => Level(low, anchorY, normalY)
            && Level(high, anchorY, normalY) && high >= low && high - low <= 0.04f;

        /// <summary>
        /// Returns the degrees to turn so that a direction (localX, localZ) points along (towardX,
        /// towardZ). Atan2(x, z) measures the angle from +Z toward +X. For example, local (0, 1)
        /// and toward (1, 0) give 90. The result is not wrapped and can lie anywhere between -360
        /// and 360.
        /// </summary>
        public static float SeatYaw(float localX, float localZ, float towardX, float towardZ)
        {
            return (float)((Math.Atan2(towardX, towardZ) - Math.Atan2(localX, localZ)) * 180.0 / Math.PI);
        }

        /// <summary>
        /// low and high are two ground heights. A NaN in either, a reversed pair, or a spread over
        /// 0.12 rejects the bench.
        /// </summary>
        public static bool SupportsBench(float low, float high)
        {
            return !float.IsNaN(low) && !float.IsNaN(high) && high >= low && high - low <= 0.12f;
        }

        public static bool Level(float groundY, float anchorY, float normalY)
        {
            return normalY >= LevelNormal && Math.Abs(groundY - anchorY) <= LevelBand;
        }

        /// <summary>
        /// A negative elapsed time counts as outside the window, as does anything from six seconds
        /// on.
        /// </summary>
        public static bool GroundRetryOpen(float elapsedSeconds)
        {
            return elapsedSeconds >= 0f && elapsedSeconds < GroundRetrySeconds;
        }

        /// <summary>
        /// A negative lastAttempt is due at once. A clock that went backwards (now earlier than
        /// lastAttempt) is also due, so a retry does not wait on a negative gap.
        /// </summary>
        public static bool GroundRetryDue(float lastAttempt, float now)
        {
            return lastAttempt < 0f || now < lastAttempt || now - lastAttempt >= GroundRetryInterval;
        }

        public static bool HoldsCamera(bool campShown, bool chosenAtFire) => campShown && chosenAtFire;

        public static float EaseSeconds(bool arrived) => arrived ? GlideSeconds : EntrySeconds;

        /// <summary>
        /// Smoothstep easing: the clamped fraction a becomes a²(3 − 2a). For example, 0.75 s of 1.5
        /// s gives a = 0.5 and progress 0.5, while a = 0.25 gives 0.15625.
        /// </summary>
        public static float EaseProgress(float elapsed, float seconds)
        {
            // A non-positive duration jumps straight to 1 and avoids dividing by zero. Otherwise
            // elapsed/seconds is clamped to [0, 1], so progress never overshoots.
            var a = seconds <= 0f ? 1f : Math.Max(0f, Math.Min(1f, elapsed / seconds));
            return a * a * (3f - 2f * a);
        }

        public static bool KeepFadeView(bool fading, bool cameraHeld) => fading && cameraHeld;

        public static bool Arrived(bool arrived, float distance) => arrived || distance <= ArriveDistance;

        // Pairwise push-up, nearest first: independent of seat order.
        public static float[] LiftNames(
            float[] x, float[] bottom, float[] width, float[] height, float[] depth, bool[] shown, float gap)
        {
            // Every array is indexed by label and must be at least as long as x. Each label starts
            // at its own bottom.
            var count = x.Length;
            // Cloning leaves the caller's bottom array untouched. The returned array holds the new
            // bottoms.
            var y = (float[])bottom.Clone();
            var order = new int[count];
            for (var i = 0; i < count; i++)
                order[i] = i;
            // Indices are sorted by ascending depth. A label is only ever pushed above labels
            // ranked before it, never the reverse.
            Array.Sort(order, (a, b) => depth[a].CompareTo(depth[b]));
            for (var rank = 0; rank < count; rank++)
            {
                var i = order[rank];
                // A hidden label, or one with NaN or infinite geometry, keeps its bottom and is
                // also skipped as an obstacle for others.
                if (!Placeable(i, x, bottom, width, height, shown))
                    continue;
                // Each neighbour may have been lifted by one nearer it, and
                // that by another: re-sweep until a full pass raises nothing.
                for (var pass = 0; pass <= count; pass++)
                {
                    var raised = false;
                    for (var near = 0; near < rank; near++)
                    {
                        var other = order[near];
                        if (!Placeable(other, x, bottom, width, height, shown))
                            continue;
                        // The lowest bottom that clears the other label: its top plus the gap.
                        var floor = y[other] + height[other] + gap;
                        // Two labels collide horizontally when their centres are closer than half
                        // their combined widths plus the gap. With widths 40 and 60 and gap 4, the
                        // reach is 54, so centres 50 apart collide unless they are clear
                        // vertically.
                        var gapX = Math.Abs(x[i] - x[other]);
                        var reach = (width[i] + width[other]) * 0.5f + gap;
                        // A label counts as vertically clear when it sits on or above floor, or
                        // wholly below the other including the gap. LiftTolerance lets a label
                        // resting exactly at floor count as clear after float rounding.
                        var clearVertically = y[i] >= floor - LiftTolerance || y[i] + height[i] + gap <= y[other] + LiftTolerance;
                        if (gapX >= reach || clearVertically)
                            continue;
                        // A lift can put this label into overlap with a nearer one already checked
                        // in this pass. That is why the outer loop repeats, capped at count + 1
                        // passes.
                        y[i] = floor;
                        raised = true;
                    }
                    if (!raised)
                        break;
                }
            }
            return y;
        }

        private static bool Placeable(int i, float[] x, float[] bottom, float[] width, float[] height, bool[] shown)
        {
            return shown[i] && Finite(x[i]) && Finite(bottom[i]) && Finite(width[i]) && Finite(height[i]);
        }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float NameFontSize(bool chosen) => chosen ? ChosenNameSize : NameSize;

        public static bool NameUnderlined(bool chosen) => chosen;

        /// <summary>
        /// x and y must lie inside the width × height screen area, and depth must exceed 0.1,
        /// besides the member being choosable.
        /// </summary>
        public static bool NameShown(bool canChoose, float depth, float x, float y, float width, float height) =>
            canChoose && depth > 0.1f && x >= 0f && x <= width && y >= 0f && y <= height;

        // A click must be pressed and released on the same figure, and the
        // pointer must not have travelled further than the click reach.
        public static bool FigureClick(bool pressedOnFigure, bool releasedOnSame, float pointerMoved) =>
            pressedOnFigure && releasedOnSame && pointerMoved >= 0f && pointerMoved <= ClickReach;

        // Shortly after a figure click the camera waits for the glide.
        public static bool GlideWaits(double sinceFigureClick) =>
            sinceFigureClick >= 0d && sinceFigureClick < GlideWaitSeconds;

        /// <summary>
        /// Any one of a started press, a held figure press or a recent figure click pauses the
        /// camera. A negative sinceFigureClick never pauses on its own.
        /// </summary>
        public static bool CameraPaused(bool figurePressed, double sinceFigureClick, bool pressStarted = false) =>
            pressStarted || figurePressed || GlideWaits(sinceFigureClick);

        // Reuse needs a seated member who is provably this member.
        public static int Reuse<T>(IReadOnlyList<T> seats, ref T profile, Func<T, T, bool> same) where T : class
        {
            // On a match, the caller's profile is replaced with the seated instance, so later
            // reference comparisons hit that object. With no match it returns -1 and profile is
            // left unchanged.
            var index = IndexOf(seats, profile, same);
            if (index >= 0) profile = seats[index];
            return index;
        }

        // Keeps the seated party while it is still in the order, putting the
        // selected member in the seat nearest it in order; otherwise seats
        // the order from the selected member on.
        public static T[] Seat<T>(IReadOnlyList<T> seated, IReadOnlyList<T> order, int selected,
            Func<T, T, bool> same = null) where T : class
        {
            // A null or empty order yields an empty array.
            var count = order == null ? 0 : order.Count;
            if (count == 0) return Array.Empty<T>();

            var needed = Math.Min(Seats, count);
            // An out-of-range selected index means there is no member to place.
            var focus = selected >= 0 && selected < count ? order[selected] : null;
            var seats = new T[needed];
            // The current seating is kept only if it has exactly needed members, none null, all
            // distinct and all still in the order.
            if (Kept(seated, order, needed, same))
            {
                // Each seat takes the order's instance of its member, so the seats hold order's
                // objects even when same matches distinct objects.
                for (var i = 0; i < needed; i++) seats[i] = order[IndexOf(order, seated[i], same)];
                // With no focus, or a focus already seated, nobody moves.
                if (focus == null || IndexOf(seated, focus, same) >= 0) return seats;
                var slot = 0;
                var bestDistance = -1;
                var bestOrder = -1;
                // The focus replaces the seated member furthest from selected in order position;
                // on a tie, the member later in the order is replaced. With seated order indices
                // 0–4 and selected 6, the distances are 6, 5, 4, 3, 2, so slot 0 is replaced.
                for (var i = 0; i < needed; i++)
                {
                    var at = IndexOf(order, seated[i], same);
                    var distance = Math.Abs(at - selected);
                    if (distance < bestDistance || distance == bestDistance && at < bestOrder) continue;
                    bestDistance = distance;
                    bestOrder = at;
                    slot = i;
                }
                seats[slot] = focus;
                return seats;
            }

            // This branch seats consecutive members from selected, wrapping round. With 7 members
            // and selected 5, the seats get indices 5, 6, 0, 1, 2. With no valid selection,
            // seating starts at 0.
            var anchor = focus == null ? 0 : selected;
            for (var i = 0; i < needed; i++) seats[i] = order[(anchor + i) % count];
            return seats;
        }

        private static bool Kept<T>(IReadOnlyList<T> seated, IReadOnlyList<T> order,
            int count, Func<T, T, bool> same) where T : class
        {
            if (seated == null || seated.Count != count) return false;
            for (var i = 0; i < count; i++)
            {
                if (seated[i] == null || IndexOf(order, seated[i], same) < 0) return false;
                // A member appearing twice in seated also rejects the seating.
                for (var earlier = 0; earlier < i; earlier++) if (Same(seated[earlier], seated[i], same)) return false;
            }
            return true;
        }

        private static bool Same<T>(T a, T b, Func<T, T, bool> same) where T : class
        {
            // With no delegate, members match only when they are the same object.
            return same != null ? same(a, b) : ReferenceEquals(a, b);
        }

        private static int IndexOf<T>(IReadOnlyList<T> list, T item, Func<T, T, bool> same) where T : class
        {
            // Linear scan that returns the first match, or -1.
            for (var i = 0; i < list.Count; i++)
                if (Same(list[i], item, same)) return i;
            return -1;
        }
    }
}
