/*
 * Works out how long two neighbouring clips overlap during a transition. Returns zero when either
 * clip has no positive length or the gap is below the minimum. Otherwise it clamps the request
 * between the minimum and the shorter clip, then caps it at the gap.
 */
using System;

namespace Rentator.Core.Studio
{
    public static class AiProjectTransitionTiming
    {
        public static TimeSpan ResolveIncomingOverlap(TimeSpan fromPresentationDuration, TimeSpan toPresentationDuration, TimeSpan requestedDuration, TimeSpan availableGap, TimeSpan minimumDuration)
        {
            if (fromPresentationDuration <= TimeSpan.Zero || toPresentationDuration <= TimeSpan.Zero || availableGap < minimumDuration)
            {
                return TimeSpan.Zero;
            }

            // Overlap may reach the shorter clip's length, e.g. clips of 3s and 5s allow 3s.
            TimeSpan maximum = TimeSpan.FromTicks(Math.Min(fromPresentationDuration.Ticks, toPresentationDuration.Ticks));
            // When both clips are shorter than the minimum, the cap rises to the minimum: clips of
            // 0.2s and 1s with a 0.5s minimum give 0.5s.
            if (maximum < minimumDuration)
            {
                maximum = minimumDuration;
            }

            TimeSpan duration = requestedDuration < minimumDuration
                ? minimumDuration
                : requestedDuration > maximum
                    ? maximum
                    : requestedDuration;

            // The gap was checked to be at least the minimum, so the result never drops below it.
            return duration <= availableGap ? duration : availableGap;
        }
    }
}
