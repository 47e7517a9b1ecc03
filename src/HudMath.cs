using System;
using System.Text;

namespace Dravirix.H3UD {
    internal static class HudMath {

        /// <summary>Wraps an angle into [0, 360). Safe for negatives and large inputs.</summary>
        public static float Normalize360(float deg) {
            deg %= 360f;
            if (deg < 0f) deg += 360f;
            return deg;
        }

        /// <summary>
        /// Signed shortest rotation from heading a to heading b, in (-180, 180].
        /// Positive = b is to the right (clockwise) of a. This is what the compass uses to
        /// decide where a marker sits along the strip.
        /// </summary>
        public static float ShortestDelta(float from, float to) {
            float d = Normalize360(to) - Normalize360(from);
            if (d > 180f) d -= 360f;
            if (d < -180f) d += 360f;
            return d;
        }

        /// <summary>
        /// Compass bearing (degrees, 0-360, clockwise from +Z / North) of the direction
        /// from 'from' to 'to', measured on the horizontal plane. H3's world is Y-up, so
        /// the horizontal pair is X and Z. Vertical offset is deliberately ignored: a
        /// target 30m above you is still dead ahead on the compass.
        /// </summary>
        public static float Bearing(UnityEngine.Vector3 from, UnityEngine.Vector3 to) {
            float dx = to.x - from.x;
            float dz = to.z - from.z;
            // atan2(x, z): 0 at +Z, increasing toward +X, which in Unity is clockwise seen
            // from above. That is the compass orientation players expect.
            double rad = Math.Atan2(dx, dz);
            return Normalize360((float)(rad * 180.0 / Math.PI));
        }

        /// <summary>
        /// Heading implied by a forward vector projected onto the horizontal plane.
        /// Used for a level/minimap bearing independent of camera roll weirdness.
        /// </summary>
        public static float YawOf(UnityEngine.Vector3 forward) {
            double rad = Math.Atan2(forward.x, forward.z);
            return Normalize360((float)(rad * 180.0 / Math.PI));
        }

        /// <summary>
        /// Maps a vertical displacement to an up/down/level event. deadband suppresses
        /// oscillation when roughly level. Returns +1 (player above -> move up),
        /// -1 (below -> move down), 0.
        /// </summary>
        public static int LevelArrow(float deltaMetres, float bandMetres) {
            if (bandMetres < 0f) bandMetres = 0f;
            if (deltaMetres > bandMetres) return 1;
            if (deltaMetres < -bandMetres) return -1;
            return 0;
        }

        /// <summary>
        /// Low-skew heading for the minimap. As head pitch rises/falls toward
        /// straight up/down, the projected xz forward length collapses; the last stable
        /// heading avoids atan2(eps,eps) pointer/north snap.
        /// </summary>
        public static float HorizonHeading(float fx, float fy, float fz, float fallbackDeg) {
            float len = (float)Math.Sqrt(fx * fx + fz * fz);
            if (len < 0.02f) return fallbackDeg;
            return Normalize360(
                (float)(Math.Atan2(fx, fz) * 180.0 / Math.PI));
        }

        /// <summary>
        /// Exponential smoothing factor for a samples-per-second rate. Frame-rate
        /// independent: tau is the decay time constant in milliseconds (how quickly the
        /// marker eases toward its true position). At tau ~ 200ms a marker has moved 63%
        /// of the way by one time-constant, 86% by two, 95% by three.
        ///
        /// Returns 1 when tau is 0 (no smoothing -> snap) and ~0 when dt is 0.
        /// </summary>
        public static float LerpAlpha(float dt, float tauMs) {
            if (tauMs <= 0f) return 1f;
            if (dt <= 0f) return 0f;
            float tau = tauMs / 1000f;
            return 1f - (float)Math.Exp(-dt / tau);
        }

        /// <summary>
        /// Formats metres as a whole number, e.g. 38 -> "38M", 105 -> "105M".
        /// </summary>
        public static string FormatDistance(float metres) {
            if (metres < 0f) metres = 0f;
            if (metres < 10f) return ((int)Math.Round(metres)).ToString() + "M";
            int whole = (int)metres;
            return whole.ToString() + "M";
        }

        /// <summary>Formats a score with thousands separators: 12345 -> "12,345".</summary>
        public static string FormatScore(int value) {
            bool neg = value < 0;
            long v = neg ? -(long)value : (long)value;
            string digits = v.ToString();
            var sb = new StringBuilder();
            for (int i = 0; i < digits.Length; i++) {
                if (i > 0 && (digits.Length - i) % 3 == 0) sb.Append(',');
                sb.Append(digits[i]);
            }
            return neg ? "-" + sb.ToString() : sb.ToString();
        }

        /// <summary>Truncates a string to maxChars, never returning null.</summary>
        public static string Trim(string s, int maxChars) {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            if (maxChars <= 0) return string.Empty;
            if (s.Length <= maxChars) return s;
            return s.Substring(0, maxChars);
        }

        /// <summary>
        /// How many 6-dot characters fit on a panel line inside the 4-dot insets, less
        /// the reserved dots: 172 wide with nothing reserved gives 27.
        /// </summary>
        public static int FitChars(int widthDots, int reservedDots) {
            int room = widthDots - 8 - reservedDots;
            return room > 0 ? room / DotFont.Advance : 0;
        }

        /// <summary>
        /// How many of 'width' block cells should be filled for value/max, clamped to
        /// [0, width]. Used for the health bar and the magazine-level gauge.
        /// </summary>
        public static int BarCells(float value, float max, int width) {
            if (width <= 0) return 0;
            if (max <= 0f) return 0;
            float frac = value / max;
            if (frac < 0f) frac = 0f;
            if (frac > 1f) frac = 1f;
            int cells = (int)Math.Round(frac * width);
            if (cells < 0) cells = 0;
            if (cells > width) cells = width;
            return cells;
        }

        /// <summary>
        /// Qualitative compass direction for a bearing, used as a fallback label and in
        /// status text. Eight-way, standard compass rose.
        /// </summary>
        public static string Cardinal(float bearing) {
            string[] names = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            int idx = (int)Math.Round(Normalize360(bearing) / 45f) % 8;
            return names[idx];
        }

        /// <summary>
        /// Parses a hex colour string (6-digit or 8-digit, optional leading '#') into a
        /// Color32, returning 'fallback' on any malformed input. Alpha defaults to 255
        /// when only six digits are given, so '#00FF00' yields opaque green.
        /// </summary>
        public static UnityEngine.Color32 ParseHexColor(string text, UnityEngine.Color32 fallback) {
            if (string.IsNullOrEmpty(text)) return fallback;
            string s = text.Trim();
            if (s.StartsWith("#")) s = s.Substring(1);
            if (s.Length == 6) s = "FF" + s;
            if (s.Length != 8) return fallback;
            int value;
            if (!int.TryParse(s, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out value)) return fallback;
            byte a = (byte)((value >> 24) & 0xFF);
            byte r = (byte)((value >> 16) & 0xFF);
            byte g = (byte)((value >> 8) & 0xFF);
            byte b = (byte)(value & 0xFF);
            return new UnityEngine.Color32(r, g, b, a);
        }

        /// <summary>Scales every colour channel (not alpha) by f, clamped to [0,1].</summary>
        public static UnityEngine.Color32 Scale(UnityEngine.Color32 c, float f) {
            if (f < 0f) f = 0f;
            if (f > 1f) f = 1f;
            return new UnityEngine.Color32(
                (byte)Math.Round(c.r * f),
                (byte)Math.Round(c.g * f),
                (byte)Math.Round(c.b * f),
                c.a);
        }

        /// <summary>
        /// Formats seconds as M:SS for the hold timer, e.g. 75 -> "1:15", 5 -> "0:05".
        /// </summary>
        public static string FormatClock(float seconds) {
            if (seconds < 0f) seconds = 0f;
            int total = (int)seconds;
            int m = total / 60;
            int s = total % 60;
            return m.ToString() + ":" + (s < 10 ? "0" : "") + s.ToString();
        }

        /// <summary>
        /// Vertical sag of a band at horizontal displacement x from centre, on an
        /// arc of the given radius: 0 at the centre column, growing toward the ends.
        /// Clamped so an x beyond the radius reads as the full radius instead of
        /// producing a NaN sqrt.
        /// </summary>
        public static float CurveSag(float x, float radius) {
            if (radius <= 0f) return 0f;
            float r2 = radius * radius;
            float x2 = x * x;
            if (x2 >= r2) return radius;
            return radius - (float)Math.Sqrt(r2 - x2);
        }

        /// <summary>
        /// Yaw angle of a point at x on an arc of the given radius: 0 at the centre,
        /// up to ±90° at an end. x/radius is clamped to [-1, 1] before the asin.
        /// </summary>
        public static float CurveYawDeg(float x, float radius) {
            if (radius <= 0f) return 0f;
            float q = x / radius;
            if (q > 1f) q = 1f;
            else if (q < -1f) q = -1f;
            return (float)(Math.Asin(q) * 180.0 / Math.PI);
        }

        /// <summary>
        /// Short label for a FireArmRoundType enum *name*: underscores become spaces,
        /// the result is trimmed, upper-cased and cut to at most 12 chars.
        /// Empty in, empty out.
        /// </summary>
        public static string RoundClassAbbrev(string enumName) {
            if (string.IsNullOrEmpty(enumName)) return string.Empty;
            string s = enumName.Replace("_", " ").Trim();
            if (s.Length == 0) return string.Empty;
            s = s.ToUpperInvariant();
            if (s.Length > 12) return s.Substring(0, 12);
            return s;
        }
    }
}
