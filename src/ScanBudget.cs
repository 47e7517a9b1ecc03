/*
 * Rations recurring scans: Take allows at most one scan per frame, and none until the gap after
 * the last allowed scan has passed.
 */
namespace Dravirix.H3UD
{
    using UnityEngine;

    // At most one recurring scan per frame, and no sooner than the caller's gap.
    internal static class ScanBudget
    {
        private static int _frame = -1;
        private static float _next;

        internal static void Reset()
        {
            _frame = -1;
            _next = 0f;
        }

        // true = caller may run its scan now; it records the spend here
        public static bool Take(float gapSeconds)
        {
            return TakeAt(Time.frameCount, Time.unscaledTime, gapSeconds);
        }

        // pure rule: one take per frame, and no sooner than the gap since the last take
        internal static bool TakeAt(int frame, float now, float gapSeconds)
        {
            // Example: a take at 1.00s with a 0.25s gap blocks until 1.25s, and a 0.01s gap is
            // raised to 20ms.
            if (frame == _frame || now < _next)
            {
                return false;
            }
            _frame = frame;
            _next = now + Mathf.Max(0.02f, gapSeconds); // 20ms floor: never hammer a scan
            return true;
        }
    }
}
