/*
 * Times sections of the mod's work. Start returns a Stopwatch timestamp, or 0 when LogTimings is
 * off, and opens a nesting level. Stop closes that level and records into a Stat the elapsed
 * ticks, less any nested sections and the measured cost of reading the clock. Only an outermost
 * Stop adds to the mod's per-frame and per-window totals and calls MaybeReport. Every thirty
 * seconds MaybeReport logs the frame rate with and without the mod's time, the worst frame and one
 * line per Stat, then resets them. Switching LogTimings on calibrates the clock and resets all
 * state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace Wispbone
{
    /// <summary>
    /// Times the parts of the mod and reports them every thirty seconds while LogTimings is on,
    /// together with the frame rate over the same time. Does nothing when off.
    /// </summary>
    internal static class Timings
    {
        private const float ReportInterval = 30f;
        private const int MaxDepth = 16;
        private const int CalibrationSamples = 5000;
        /// <summary>
        /// ChildTicks[d] sums the elapsed ticks of sections that finished directly inside the open
        /// section at depth d. Nesting deeper than MaxDepth is still counted, but nothing is
        /// subtracted for it.
        /// </summary>
        private static readonly long[] ChildTicks = new long[MaxDepth];

        /// <summary>
        /// The frame whose mod time _modFrameMs is summing; -1 until the first outermost Stop.
        /// </summary>
        private static int _modFrame = -1;
        private static string _worstFramePart = "";

        /// <summary>
        /// One section's totals for the current report window. FrameMs is the section's time within
        /// frame Frame, and WorstFrameMs is the largest such sum seen.
        /// </summary>
        internal sealed class Stat
        {
            public readonly string Name;

            private readonly string _itemLabel;
            private readonly string _countLabel;
            private readonly string _count2Label;

            private int _calls;
            private double _maxMs;
            private long _items;
            private long _count;
            private long _count2;
            public double TotalMs;
            public double WorstFrameMs;
            public int Frame;

            public double FrameMs;

            public Stat(string name, string itemLabel = null, string countLabel = null,
                string count2Label = null)
            {
                Name = name;
                _itemLabel = itemLabel;
                _countLabel = countLabel;
                _count2Label = count2Label;
                Frame = -1;
            }

            /// <summary>
            /// Records one stopped section. <paramref name="count"/> and <paramref name="count2"/>
            /// mean something different for each section, as its labels say.
            /// </summary>
            public void Record(double ms, long items, long count, long count2, int frame)
            {
                _calls++;
                TotalMs += ms;
                _items += items;
                _count += count;
                _count2 += count2;
                if (ms > _maxMs)
                {
                    _maxMs = ms;
                }
                // A new frame restarts the sum. Example: calls of 0.2 ms and 0.3 ms in the same
                // frame give FrameMs 0.5.
                if (frame != Frame)
                {
                    Frame = frame;
                    FrameMs = 0;
                }
                FrameMs += ms;
                if (FrameMs > WorstFrameMs)
                {
                    WorstFrameMs = FrameMs;
                }
            }

            public void Reset()
            {
                _calls = 0;
                TotalMs = _maxMs = WorstFrameMs = FrameMs = 0;
                _items = _count = _count2 = 0;
                // Setting -1 makes the next Record start a fresh frame sum whatever frame it comes
                // in.
                Frame = -1;
            }

            /// <summary>
            /// <paramref name="allPartsMs"/> is every part's total time, which this section's total
            /// is shown as a share of. Zero for none recorded.
            /// </summary>
            public string Describe(double allPartsMs)
            {
                if (_calls == 0)
                {
                    return $"{Name,-16}       0x";
                }
                var details = new List<string>();
                if (_itemLabel != null)
                {
                    // Items are averaged per call with integer division, while the counts are
                    // window totals. Example: 250 targets over 3 scans shows "83 targets each".
                    details.Add($"{_items / _calls} {_itemLabel} each");
                }
                if (_countLabel != null)
                {
                    details.Add($"{_count} {_countLabel}");
                }
                if (_count2Label != null)
                {
                    details.Add($"{_count2} {_count2Label}");
                }
                // Parents already have nested time taken off, so each share is exclusive time and
                // the shares don't count any time twice.
                string share = allPartsMs > 0 ? $"{100.0 * TotalMs / allPartsMs,5:0.0}%" : "    -";
                string detail = details.Count == 0 ? "" : " | " + string.Join(", ", details.ToArray());
                return $"{Name,-16} {_calls,7}x avg {TotalMs / _calls:0.00000}ms "
                    + $"max {_maxMs:0.000}ms worst frame {WorstFrameMs:0.000}ms {share}{detail}";
            }
        }

        public static readonly Stat ObjectLoad = new Stat("object loading", countLabel: "filed");
        public static readonly Stat LocationLoad = new Stat("location loading",
            countLabel: "dungeons", count2Label: "portals found");
        public static readonly Stat Scan = new Stat("scan", "targets", "chests re-read");
        public static readonly Stat DungeonCheck = new Stat("dungeon check",
            countLabel: "dungeons looked inside", count2Label: "chests re-read");
        public static readonly Stat Report = new Stat("dungeon report", countLabel: "reported");
        public static readonly Stat Wisp = new Stat("wisp update");
        public static readonly Stat Ping = new Stat("ping");
        public static readonly Stat LogWrite = new Stat("log writing", "characters");
        public static readonly Stat WarmUp = new Stat("warm-up", "methods");
        public static readonly Stat Index = new Stat("world index", "prefabs");
        public static readonly Stat Rebuild = new Stat("rebuild", "sources");

        private static readonly Stat[] All =
        {
            ObjectLoad, LocationLoad, Scan, DungeonCheck, Report, Wisp, Ping, LogWrite, WarmUp, Index,
            Rebuild,
        };

        public static long Start()
        {
            // Returning 0 marks the section as not started for Stop. Clearing _enabled makes the
            // next switch-on recalibrate and reset.
            if (!Plugin.LogTimings.Value)
            {
                _enabled = false;
                return 0;
            }
            if (!_enabled)
            {
                Enable();
            }
            // The depth still rises past MaxDepth, so each Stop pairs with its own Start.
            if (_depth < MaxDepth)
            {
                ChildTicks[_depth] = 0;
            }
            _depth++;
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// <paramref name="start"/> is what <see cref="Start"/> returned. Does nothing when timings
        /// were off at the start.
        /// </summary>
        public static void Stop(Stat stat, long start, long items = 0, long count = 0, long count2 = 0)
        {
            // Also ignores a Stop that finds no open section.
            if (start == 0 || _depth == 0)
            {
                return;
            }
            // Example: a section of 1000 ticks with 300 ticks of nested parts and a clock read of
            // 20 ticks records 680 ticks.
            long elapsed = Stopwatch.GetTimestamp() - start;
            int level = --_depth;
            long childTicks = level < MaxDepth ? ChildTicks[level] : 0;
            int frame = UnityEngine.Time.frameCount;
            // Nested parts' time and the cost of reading the clock are taken off.
            stat.Record(Math.Max(0, elapsed - childTicks - _clockReadTicks) * _msPerTick,
                items, count, count2, frame);
            if (level > 0)
            {
                // A part nested inside another: its time is taken off its parent's.
                if (level - 1 < MaxDepth)
                {
                    // The full elapsed time is added, so the parent loses the whole child, clock
                    // reads included.
                    ChildTicks[level - 1] += elapsed;
                }
                // Counts every nested Stop since the last outermost one, so the outermost can take
                // off one clock read for each.
                _nested++;
                return;
            }
            // Outermost: the mod's own time, less a clock read for itself and each nested part.
            double ms = Math.Max(0, elapsed - (1 + _nested) * _clockReadTicks) * _msPerTick;
            // Example: an outermost section of 1000 ticks with two nested parts and a clock read
            // of 20 ticks adds 940 ticks of mod time.
            _nested = 0;
            _modMs += ms;
            // Per-frame sum, kept the same way as in Stat.Record.
            if (frame != _modFrame)
            {
                _modFrame = frame;
                _modFrameMs = 0;
            }
            _modFrameMs += ms;
            if (_modFrameMs > _worstFrameMs)
            {
                _worstFrameMs = _modFrameMs;
                // Which part made up most of this mod's worst frame.
                _worstFramePart = BusiestPart(frame);
            }
            // Reports are only triggered from outermost Stops, so none appear while no timed
            // section runs.
            MaybeReport();
        }

        private static bool _enabled;
        private static double _msPerTick;
        private static double _clockReadTicks;
        private static int _depth;
        private static int _nested;
        private static double _modMs;
        private static double _modFrameMs;
        private static double _worstFrameMs;
        private static int _windowStartFrame;

        private static void Enable()
        {
            _enabled = true;
            _msPerTick = 1000.0 / Stopwatch.Frequency;
            long ticks = 0;
            // Averages 5000 back-to-back reads to estimate what a single read of the clock costs.
            for (int i = 0; i < CalibrationSamples; i++)
            {
                long begin = Stopwatch.GetTimestamp();
                ticks += Stopwatch.GetTimestamp() - begin;
            }
            _clockReadTicks = ticks / (double)CalibrationSamples;
            foreach (var stat in All)
            {
                stat.Reset();
            }
            _modMs = _modFrameMs = _worstFrameMs = 0;
            _modFrame = -1;
            _worstFramePart = "";
            _depth = _nested = 0;
            // With -1, the next MaybeReport opens a window instead of reporting.
            _windowStart = -1;
            Plugin.Log.LogInfo($"Timings on. The clock ticks every {1e9 / Stopwatch.Frequency:0} ns "
                + $"and reading it costs about {_clockReadTicks * _msPerTick * 1e6:0} ns, which is "
                + "subtracted from every measurement.");
        }

        /// <summary>
        /// The name of the part with the most time spent on <paramref name="frame"/>, or an empty
        /// string for none.
        /// </summary>
        private static string BusiestPart(int frame)
        {
            // A stat with a matching Frame recorded time during that frame. On a tie, the stat
            // earlier in All wins.
            Stat best = null;
            foreach (var stat in All)
            {
                if (stat.Frame != frame)
                {
                    continue;
                }
                if (best == null || stat.FrameMs > best.FrameMs)
                {
                    best = stat;
                }
            }
            return best == null ? "" : best.Name;
        }

        private static float _windowStart = -1;

        private static void MaybeReport()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            // The first call only opens the window.
            if (_windowStart < 0)
            {
                StartWindow(now);
                return;
            }
            if (now - _windowStart < ReportInterval)
            {
                return;
            }
            // At least one frame, so the divisions below never divide by zero.
            int frames = UnityEngine.Mathf.Max(1,
                UnityEngine.Time.frameCount - _windowStartFrame);
            float seconds = now - _windowStart;
            // The frame rate measured, against the same frames with the mod's time left out.
            double totalFrameTime = seconds * 1000.0 / frames;
            double withFps = frames / seconds;
            double modFrameTime = _modMs / frames;
            // Example: 30 s over 1800 frames gives 16.67 ms per frame and 60 fps. A mod time of
            // 0.5 ms per frame gives 1000 / 16.17 = 61.86 fps, so the mod costs about 1.86 fps.
            double withoutFps = 1000.0 / (totalFrameTime - modFrameTime);
            double allParts = 0;
            foreach (var stat in All)
            {
                allParts += stat.TotalMs;
            }
            var text = new StringBuilder();
            text.Append($"Timings, last {seconds:0}s: {withFps:0.0} fps "
                + $"({totalFrameTime:0.00} ms/frame). ");
            text.Append($"Mod used {modFrameTime:0.0000} ms/frame = "
                + $"{100.0 * modFrameTime / totalFrameTime:0.000}% of frame time, costing "
                + $"~{withoutFps - withFps:0.00} fps. ");
            text.Append($"Its worst frame: {_worstFrameMs:0.000} ms, mostly {_worstFramePart}.");
            foreach (var stat in All)
            {
                text.Append("\n  ").Append(stat.Describe(allParts));
            }
            Plugin.Log.LogInfo(text.ToString());
            foreach (var stat in All)
            {
                // Each Stat's Frame is reset too, while _modFrame and _modFrameMs are kept, so a
                // frame that spans a report goes on summing.
                stat.Reset();
            }
            _worstFrameMs = 0;
            _worstFramePart = "";
            StartWindow(now);
        }

        /// <summary>
        /// _modMs is cleared here rather than in MaybeReport, so the first window starts from zero
        /// as well.
        /// </summary>
        private static void StartWindow(float now)
        {
            _windowStart = now;
            _windowStartFrame = UnityEngine.Time.frameCount;
            _modMs = 0;
        }
    }
}
