/*
 * Collects timings, per-run item counts, event tallies and the latest gauge values under string
 * names, and writes them as one log line at most every 5 seconds. Start and Stop bracket a single
 * timed section with one shared stopwatch, so sections cannot nest. The log line is written only
 * from Stop, so with no timed sections nothing is flushed. Every call does nothing unless Enabled
 * is set.
 */
namespace Dravirix.H3UD
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using UnityEngine;

    // Cost accounting. One summary line every 5 seconds: how often each counter fired and how
    // long it took. Off by default.
    internal static class Perf
    {
        internal static bool Enabled;
        /// <summary>
        /// _ms, _runs and _items share the keys listed in _names, which keeps the order of first
        /// use for the log.
        /// </summary>
        private static readonly Dictionary<string, float> _ms = new Dictionary<string, float>();
        private static readonly Dictionary<string, int> _runs = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _items = new Dictionary<string, int>();
        private static readonly List<string> _names = new List<string>();
        private static readonly Dictionary<string, int> _tally = new Dictionary<string, int>();
        private static readonly Dictionary<string, int> _gauge = new Dictionary<string, int>();
        private static readonly List<string> _gaugeNames = new List<string>();
        private static readonly List<string> _tallyNames = new List<string>();
        private static readonly Stopwatch _watch = new Stopwatch();
        private static float _next;
        private static bool _timing;

        /// <summary>
        /// Counts events; the count is cleared at each flush.
        /// </summary>
        public static void Tally(string name)
        {
            if (!Enabled)
            {
                return;
            }
            if (!_tally.ContainsKey(name))
            {
                _tally[name] = 0;
                _tallyNames.Add(name);
            }
            _tally[name] = _tally[name] + 1;
        }

        // a state (not an event): the latest value is what the line carries
        public static void Note(string name, int value)
        {
            if (!Enabled)
            {
                return;
            }
            if (!_gauge.ContainsKey(name))
            {
                _gauge[name] = 0;
                _gaugeNames.Add(name);
            }
            _gauge[name] = value;
        }

        /// <summary>
        /// A second Start before Stop restarts the watch and drops the first section's time.
        /// </summary>
        public static void Start()
        {
            if (!Enabled)
            {
                return;
            }
            _watch.Reset();
            _watch.Start();
            _timing = true;
        }

        public static void Stop(string name, int found)
        {
            if (!Enabled || !_timing) // a Stop without a matching Start is dropped
            {
                return;
            }
            _timing = false;
            _watch.Stop();
            float ms = (float)_watch.Elapsed.TotalMilliseconds;
            if (!_ms.ContainsKey(name))
            {
                _ms[name] = 0f;
                _runs[name] = 0;
                _items[name] = 0;
                _names.Add(name);
            }
            _ms[name] += ms;
            _runs[name] += 1;
            _items[name] += found;
            // Flushes at most once per 5s, on the first Stop after the period; _next starts at 0,
            // so the very first Stop flushes at once.
            if (Time.unscaledTime < _next)
            {
                return;
            }
            _next = Time.unscaledTime + 5f;
            Flush();
        }

        private static void Flush()
        {
            if (H3udPlugin.Log == null)
            {
                return;
            }
            StringBuilder sb = new StringBuilder("perf 5s:");
            for (int i = 0; i < _names.Count; i++)
            {
                string name = _names[i];
                int runs = _runs[name];
                if (runs == 0)
                {
                    continue;
                }
                sb.Append(" ").Append(name).Append(" runs=").Append(runs)
                    .Append(" avg=").Append((_ms[name] / runs).ToString("0.00")).Append("ms")
                    .Append(" items=").Append(_items[name] / runs);
            }
            // Gauges are not cleared, so each keeps showing its last noted value.
            for (int i = 0; i < _gaugeNames.Count; i++)
            {
                string name = _gaugeNames[i];
                sb.Append(" ").Append(name).Append("=").Append(_gauge[name]);
            }
            for (int i = 0; i < _tallyNames.Count; i++)
            {
                string name = _tallyNames[i];
                sb.Append(" ").Append(name).Append("=").Append(_tally[name]);
                _tally[name] = 0;
            }
            H3udPlugin.Log.LogInfo(sb.ToString());
            // Timed totals are zeroed after writing; the names stay, and a name with no runs is
            // left out of the next line.
            for (int i = 0; i < _names.Count; i++)
            {
                _ms[_names[i]] = 0f;
                _runs[_names[i]] = 0;
                _items[_names[i]] = 0;
            }
        }
    }
}
