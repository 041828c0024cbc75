/*
 * Pure helper math, rule tables and small state holders for a fishing feature, kept apart from any
 * engine types so they can be called with plain numbers. Most classes are static and stateless:
 * callers pass distances, times, random rolls and a FishingRules instance, and get back angles,
 * offsets, timings or text. FishingRules is an immutable settings bag whose With method returns
 * changed copies. DifficultyLevels builds a preset on top of caller settings, and Fight reads
 * those rules to turn held-reel time into line and stamina. PartPool and WispMotion are the only
 * pieces that keep mutable state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
#pragma warning disable CS0162, CS0414, CS0219, CS1591

namespace Rodnarok
{
    internal static class FloatTremble
    {
        /// <summary>
        /// From and At are distances in metres; tremble starts at From and reaches full strength at
        /// At.
        /// </summary>
        public const float From = 1.5f, At = 0.6f, MaxDegrees = 12f;
        private const float Nose = 0.2f;
        /// <summary>
        /// Maps distance linearly onto 0..1, clamped. For example 1.05 m gives (1.5 - 1.05) / 0.9 =
        /// 0.5; anything beyond 1.5 m gives 0.
        /// </summary>
        public static float Closeness(float metres) => Clamp01((From - metres) / (From - At));
        /// <summary>
        /// Cycle length shortens from 0.6 s when far to 0.3 s at full closeness.
        /// </summary>
        public static float Seconds(float closeness) => 0.6f - 0.3f * Clamp01(closeness);
        /// <summary>
        /// Returns a tilt in degrees for one point of a repeating cycle; only the fractional part
        /// of phase is used, so phase can grow without bound.
        /// </summary>
        public static float Degrees(float closeness, float phase)
        {
            // Returns zero outright, so a float out of range does not keep the 0.25 amplitude
            // floor used below.
            if (closeness <= 0f) return 0f;
            float cycle = phase - (float)Math.Floor(phase);
            float swell;
            // The first 20% of each cycle rises as a quarter sine from 0 to 1, and the rest falls
            // as a squared cosine back to 0, giving a quick twitch and slow settle.
            if (cycle < Nose)
            {
                swell = (float)Math.Sin(cycle / Nose * Math.PI / 2.0);
            }
            else
            {
                float fall = (float)Math.Cos((cycle - Nose) / (1f - Nose) * Math.PI / 2.0);
                swell = fall * fall;
            }
            // Amplitude runs from 25% to 100% of MaxDegrees; at closeness 1 and cycle 0.2 the
            // result is the full 12 degrees.
            return MaxDegrees * (0.25f + 0.75f * Clamp01(closeness)) * swell;
        }
        /// <summary>
        /// Returns the unit vector (z, -x) / length, which lies in the XZ plane at right angles to
        /// the fish direction. A near-zero direction falls back to the X axis to avoid dividing by
        /// zero.
        /// </summary>
        public static (float X, float Z) Axis(float fishX, float fishZ)
        {
            var length = (float)Math.Sqrt(fishX * fishX + fishZ * fishZ);
            return length < 0.0001f ? (1f, 0f) : (fishZ / length, -fishX / length);
        }
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
    internal static class ScatterBurst
    {
        public const float Metres = 2.5f, Seconds = 0.8f, FreshFor = 1.5f;
        /// <summary>
        /// Unit direction from the from point toward the fish in XZ; if the two coincide it returns
        /// +Z so callers always get a usable direction.
        /// </summary>
        public static (float X, float Z) Away(float fishX, float fishZ, float fromX, float fromZ)
        {
            var dx = fishX - fromX; var dz = fishZ - fromZ;
            var length = (float)Math.Sqrt(dx * dx + dz * dz);
            return length < 0.0001f ? (0f, 1f) : (dx / length, dz / length);
        }
        /// <summary>
        /// Ease-out over Metres: progress 0.5 gives left 0.5, so 2.5 * (1 - 0.25) = 1.875 m,
        /// already three quarters of the run.
        /// </summary>
        public static float Run(float q) { var left = 1f - Clamp01(q); return Metres * (1f - left * left); }
        /// <summary>
        /// Fades in over the first eighth of progress, then fades out linearly; at q = 0.5 the
        /// alpha is 0.5.
        /// </summary>
        public static float Alpha(float q) => (1f - Clamp01(q)) * Math.Min(1f, Clamp01(q) * 8f);
        /// <summary>
        /// Both ends are inclusive; negative ages are not fresh.
        /// </summary>
        public static bool Fresh(float secondsAgo) => secondsAgo >= 0f && secondsAgo <= FreshFor;
        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
    internal static class SignStars
    {
        public static float Size(int schoolBest, bool going, int goingQuality)
        {
            // Quality is clamped to 1..4, giving sizes 1, 1.15, 1.3 and 1.45.
            if (going) return 1f + 0.15f * (Math.Min(4, Math.Max(1, goingQuality)) - 1);
            return schoolBest > 1 ? 1.1f : 1f;
        }
        public static float Boldness(int schoolBest, bool going, int goingQuality)
        {
            if (going) return goingQuality > 1 ? 1.2f : 1f;
            return schoolBest > 1 ? 1.15f : 1f;
        }
    }
    /// <summary>
    /// Reuses parts through a LIFO stack so the most recently returned part is handed out first.
    /// </summary>
    internal sealed class PartPool<T> where T : class
    {
        private readonly Func<T> _make;
        private readonly Action<T> _putAway;
        private readonly Action<T> _drop;
        private readonly int _keep;
        private readonly Stack<T> _spare = new();
        public PartPool(Func<T> make, Action<T> putAway, Action<T> drop, int keep)
        {
            _make = make; _putAway = putAway; _drop = drop; _keep = keep;
        }
        /// <summary>
        /// Counts only creations by the factory; reuse and Clear leave it unchanged.
        /// </summary>
        public int Made { get; private set; }
        public int Spare => _spare.Count;
        public T Take() { if (_spare.Count > 0) return _spare.Pop(); Made++; return _make(); }
        /// <summary>
        /// Null is ignored. putAway runs on every returned part, before the pool decides whether to
        /// keep it or pass it to drop once _keep spares are held.
        /// </summary>
        public void Return(T part)
        {
            if (part == null) return;
            _putAway(part);
            if (_spare.Count < _keep) _spare.Push(part); else _drop(part);
        }
        /// <summary>
        /// Drops every spare through the drop callback; parts already taken out are not tracked.
        /// </summary>
        public void Clear() { while (_spare.Count > 0) _drop(_spare.Pop()); }
    }
    internal static class Bumps
    {
        /// <summary>
        /// Bumps may only happen from FirstAfter seconds after the start until LastBefore seconds
        /// before the lead ends.
        /// </summary>
        public const float FirstAfter = 0.4f, LastBefore = 0.6f;
        public const float Hover = 1.5f, Reach = 2f, Apart = 0.5f;
        public const float PullSeconds = 0.25f, Pull = 12f;
        /// <summary>
        /// A bump fires once its time is due, the fish is within Reach metres of the float, and the
        /// drop-off cutoff has not passed.
        /// </summary>
        public static bool Fires(float now, float due, float metresFromFloat, float freeAt)
            => now >= due && metresFromFloat <= Reach && !Dropped(now, freeAt);
        public static bool FollowedIn(bool picked, bool mayBite) => picked && mayBite;
        /// <summary>
        /// True once now is within LastBefore seconds of freeAt.
        /// </summary>
        public static bool Dropped(float now, float freeAt) => now > freeAt - LastBefore;
        /// <summary>
        /// Builds zero, one or two bump times from rolls in 0..1 (clamped). Too short a window, or
        /// bumps off, gives none. A count roll under 0.5, or a window under 0.5 s, gives one.
        /// </summary>
        public static IReadOnlyList<float> Times(bool on, float lead, double countRoll, double first, double second)
        {
            float start = FirstAfter, end = lead - LastBefore;
            if (!on || end < start) return Array.Empty<float>();
            var room = end - start;
            if (countRoll < 0.5 || room < 0.5f)
                return new[] { start + (float)Clamp01(first) * room };
            var early = start + (float)Clamp01(first) * (room - 0.5f);
            // Two bumps stay at least 0.5 s apart and the second never passes end. With lead 3 and
            // both rolls 0.5: room 2, early 0.4 + 0.5 * 1.5 = 1.15, second 1.15 + 0.5 + 0.5 * 0.75
            // = 2.025.
            return new[] { early, early + 0.5f + (float)Clamp01(second) * (end - early - 0.5f) };
        }
        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
    internal static class CalmStand
    {
        public const string Trophy = "TrophySerpent";
        /// <summary>
        /// The held item must match Trophy exactly; the comparison is ordinal and case-sensitive.
        /// </summary>
        public static bool Calms(string holds, bool switchedOn) => switchedOn && holds == Trophy;
        /// <summary>
        /// Only a plain press switches: not held, no alt modifier, items may be taken off, and the
        /// trophy is on the stand.
        /// </summary>
        public static bool TapSwitches(bool hold, bool alt, string holds, bool takesItemsOff)
            => !hold && !alt && takesItemsOff && holds == Trophy;
        public static IReadOnlyList<string> HoverLines(bool switchedOn, bool gamepad)
        {
            // The gamepad prompt drops the yellow colour markup and keeps the bold key token.
            string key = gamepad ? "<b>$KEY_Use</b> " : "[<color=yellow><b>$KEY_Use</b></color>] ";
            // Switched on shows two lines, the state and the prompt to turn it off; off shows a
            // single prompt.
            return switchedOn ? new[] { "Calming the waters", key + "Let the waters be" } : new[] { key + "Calm the waters" };
        }
    }
    internal static class CalmWater
    {
        public const float Tile = 64f;
        /// <summary>
        /// Corner order is (-x,+z), (+x,+z), (+x,-z), (-x,-z), each half a Tile from the centre;
        /// Calmed pairs depth entries with corners by this index.
        /// </summary>
        public static Spot[] Corners(Spot tileCentre)
        {
            var half = Tile / 2f;
            return new[]
            {
                new Spot(tileCentre.X - half, tileCentre.Y, tileCentre.Z + half),
                new Spot(tileCentre.X + half, tileCentre.Y, tileCentre.Z + half),
                new Spot(tileCentre.X + half, tileCentre.Y, tileCentre.Z - half),
                new Spot(tileCentre.X - half, tileCentre.Y, tileCentre.Z - half),
            };
        }
        /// <summary>
        /// Returns a copy of depth in which each of the first four entries is scaled by keep when
        /// its corner has a stand within reach. The input array is not changed, and a null stands
        /// list counts as empty.
        /// </summary>
        public static float[] Calmed(float[] depth, Spot tileCentre, IEnumerable<Spot> stands, float reach, float keep)
        {
            // keep is clamped to 0..1, so with keep 0.1 a depth of 10 becomes 1.
            var cut = Math.Max(0f, Math.Min(1f, keep));
            var spots = (stands ?? Enumerable.Empty<Spot>()).ToList();
            var corners = Corners(tileCentre);
            var result = (float[])depth.Clone();
            // Entries past the fourth are copied unchanged, and a shorter depth array simply
            // checks fewer corners.
            for (int i = 0; i < result.Length && i < corners.Length; i++)
            {
                var corner = corners[i];
                // Across(corner) from any single stand at or under reach is enough.
                if (spots.Exists(stand => stand.Across(corner) <= reach)) result[i] = depth[i] * cut;
            }
            return result;
        }
    }
    internal static class CastHint
    {
        public const bool OnByDefault = false;
        /// <summary>
        /// A non-empty called name replaces the whole listing. Otherwise here and needBetterWater
        /// are both read, so neither may be null.
        /// </summary>
        public static string Text(IReadOnlyList<string> here, IReadOnlyList<string> needBetterWater, string called)
        {
            if (!string.IsNullOrEmpty(called)) return "A " + called + " nearby is coming to the float.";
            // An empty here list reads "Here: none."; the second sentence is added only when
            // needBetterWater has entries.
            string text = "Here: " + (here.Count > 0 ? string.Join(", ", here) : "none") + ".";
            if (needBetterWater.Count > 0) text += " Needs bigger or deeper water: " + string.Join(", ", needBetterWater) + ".";
            return text;
        }
    }
    internal static class ClipFrames
    {
        public const float PerSecond = 30f;
        /// <summary>
        /// Frames cover both ends of the clip at 30 per second. The 0.0001 margin stops float error
        /// from adding a frame on exact lengths: 1 s gives ceil(29.9999) + 1 = 31. Zero or negative
        /// length still yields 2.
        /// </summary>
        public static int Count(float length) => Math.Max(2, (int)Math.Ceiling(Math.Max(0f, length) * PerSecond - 0.0001f) + 1);
        /// <summary>
        /// Finds the two frames around time and the blend between them. Looping wraps by the
        /// fractional cycle; otherwise time is clamped to the clip.
        /// </summary>
        public static void At(float time, float length, int count, bool loop, out int from, out int to, out float between)
        {
            int last = Math.Max(1, count - 1);
            float cycle = length > 0f ? time / length : 0f;
            cycle = loop ? cycle - (float)Math.Floor(cycle) : Math.Max(0f, Math.Min(1f, cycle));
            float position = cycle * last;
            // from is capped at last - 1 so to stays within range. At the very end, from is last -
            // 1 and between is 1. With 31 frames and time 0.5 of 1 s: position 15, from 15, to 16,
            // between 0.
            from = Math.Min((int)Math.Floor(position), last - 1);
            to = from + 1;
            between = position - from;
        }
    }
    internal static class DifficultyLevels
    {
        public const Difficulty Default = Difficulty.Normal;
        private static readonly double[] EasyChances = { 0.05, 0.20, 0.60, 0.90 };
        private static readonly double[] HardChances = { 0.20, 0.60, 0.95, 1.00 };
        private static readonly double[] VeryHardChances = { 0.40, 0.90, 1.00 };
        private static FishingRules Normal => FishingRules.Default;
        /// <summary>
        /// Returns settings with the thirteen difficulty fields overwritten; fields not passed,
        /// such as wait times and calm settings, keep the caller's values.
        /// </summary>
        public static FishingRules Rules(Difficulty level, FishingRules settings)
        {
            switch (level)
            {
                // Very easy turns off wariness and bait loss but keeps hearing, leaving and
                // bait-take chances at the library defaults.
                case Difficulty.VeryEasy:
                    return settings.With(hookWindow: 2.5f, stallStaminaPerSecond: 1f, bumps: false,
                        snapSeconds: 2f, easeSeconds: 0.5f, runSpeed: 1f, wary: false, baitLost: false, reelStaminaShare: 0.5f,
                        hearing: Normal.Hearing, frightToLeave: Normal.FrightToLeave, mostGivingUp: Normal.MostGivingUp,
                        baitTakeChances: Normal.BaitTakeChances);
                case Difficulty.Easy:
                    return settings.With(hookWindow: 2f, stallStaminaPerSecond: 1.5f, bumps: false,
                        snapSeconds: 1.5f, easeSeconds: 0.75f, runSpeed: 1.5f, wary: true, baitLost: true, reelStaminaShare: 0.75f,
                        hearing: 0.25f, frightToLeave: 12, mostGivingUp: 0.15, baitTakeChances: EasyChances);
                // Normal reads every value from FishingRules.Default, so it resets the difficulty
                // fields even when settings had changed them.
                case Difficulty.Normal:
                    return settings.With(hookWindow: Normal.HookWindow, stallStaminaPerSecond: Normal.StallStaminaPerSecond, bumps: Normal.Bumps,
                        snapSeconds: Normal.SnapSeconds, easeSeconds: Normal.EaseSeconds, runSpeed: Normal.RunSpeed,
                        wary: Normal.Wary, baitLost: Normal.BaitLost, reelStaminaShare: Normal.ReelStaminaShare,
                        hearing: Normal.Hearing, frightToLeave: Normal.FrightToLeave, mostGivingUp: Normal.MostGivingUp,
                        baitTakeChances: Normal.BaitTakeChances);
                case Difficulty.Hard:
                    return settings.With(hookWindow: 1f, stallStaminaPerSecond: 3f, bumps: true,
                        snapSeconds: 0.75f, easeSeconds: 1.25f, runSpeed: 2.5f, wary: true, baitLost: true, reelStaminaShare: 1f,
                        hearing: 0.5f, frightToLeave: 6, mostGivingUp: 0.45, baitTakeChances: HardChances);
                case Difficulty.VeryHard:
                    return settings.With(hookWindow: 0.5f, stallStaminaPerSecond: 4f, bumps: true,
                        snapSeconds: 0.5f, easeSeconds: 1.5f, runSpeed: 3f, wary: true, baitLost: true, reelStaminaShare: 1f,
                        hearing: 1f, frightToLeave: 4, mostGivingUp: 0.6, baitTakeChances: VeryHardChances);
                // Custom and any other value return settings untouched.
                default:
                    return settings;
            }
        }
        /// <summary>
        /// Tells whether rules still equal what the level would produce, by rebuilding the preset
        /// on top of rules and comparing each of the thirteen fields Rules sets. Custom always
        /// matches.
        /// </summary>
        public static bool Matches(Difficulty level, FishingRules rules)
        {
            if (level == Difficulty.Custom) return true;
            var check = Rules(level, rules);
            return Same(check.HookWindow, rules.HookWindow) && Same(check.SnapSeconds, rules.SnapSeconds)
                && Same(check.EaseSeconds, rules.EaseSeconds) && Same(check.RunSpeed, rules.RunSpeed)
                && Same(check.StallStaminaPerSecond, rules.StallStaminaPerSecond) && Same(check.ReelStaminaShare, rules.ReelStaminaShare)
                && check.Wary == rules.Wary && check.BaitLost == rules.BaitLost && check.Bumps == rules.Bumps
                && Same(check.Hearing, rules.Hearing) && check.FrightToLeave == rules.FrightToLeave
                && Same((float)check.MostGivingUp, (float)rules.MostGivingUp) && SameChances(check.BaitTakeChances, rules.BaitTakeChances);
        }
        /// <summary>
        /// Floats match within 0.0005; MostGivingUp and the chance arrays are compared as floats
        /// with the same tolerance.
        /// </summary>
        private static bool Same(float a, float b) => Math.Abs(a - b) < 0.0005f;
        private static bool SameChances(double[] a, double[] b)
        {
            // If either array is null or the lengths differ, they match only as the same reference
            // (both null, for example).
            if (a == null || b == null || a.Length != b.Length) return a == b;
            for (int i = 0; i < a.Length; i++) if (!Same((float)a[i], (float)b[i])) return false;
            return true;
        }
    }
    internal static class Drift
    {
        public const float MaxCruise = 3f;
        private const float Lead = 1.5f;
        public const float Spread = 4f;
        public const float Loose = 6f;
        /// <summary>
        /// Below a full share the speed is capped at MaxCruise; at share 1 or more the fish uses
        /// its own speed.
        /// </summary>
        public static float Speed(float own, float share) => share >= 1f ? own : Math.Min(own, MaxCruise);
        /// <summary>
        /// Travel time is at least wait. Otherwise it is distance * Lead over the cruise-capped
        /// speed: 6 m at own speed 5 caps to 3, giving 6 * 1.5 / 3 = 3 s.
        /// </summary>
        public static float Swim(float distance, float wait, float ownSpeed)
        {
            var seconds = Math.Max(0f, wait);
            var speed = Speed(ownSpeed, 0f);
            return speed <= 0f || distance <= 0f ? seconds : Math.Max(seconds, distance * Lead / speed);
        }
        /// <summary>
        /// Fraction of the swim-in time elapsed. NaN or non-positive elapsed time gives 0, a
        /// non-positive duration gives 1, and the result never exceeds 1.
        /// </summary>
        public static float Share(float sinceCame, float seconds)
        {
            if (float.IsNaN(sinceCame) || sinceCame <= 0f) return 0f;
            if (seconds <= 0f) return 1f;
            return Math.Min(1f, sinceCame / seconds);
        }
        /// <summary>
        /// Linear blend from the starting depth to the swimming depth, with share clamped to 0..1.
        /// </summary>
        public static float Depth(float share, float startUnder, float swimUnder)
        {
            var cut = Math.Min(1f, Math.Max(0f, share));
            return startUnder + (swimUnder - startUnder) * cut;
        }
        /// <summary>
        /// Blends the roaming range from Loose toward circle as the share grows, clamped like
        /// Depth.
        /// </summary>
        public static float SwimRange(float share, float circle)
        {
            var cut = Math.Min(1f, Math.Max(0f, share));
            return Loose + (circle - Loose) * cut;
        }
    }
    internal readonly struct FishPull
    {
        public FishPull(float restStamina, float struggleStamina, int quality)
        {
            RestStamina = restStamina;
            StruggleStamina = struggleStamina;
            Quality = quality;
        }
        public float RestStamina { get; }
        public float StruggleStamina { get; }
        public int Quality { get; }
    }
    internal readonly struct ReelStep
    {
        public ReelStep(float line, float stamina)
        {
            Line = line;
            Stamina = stamina;
        }
        public float Line { get; }
        public float Stamina { get; }
    }
    internal static class Fight
    {
        /// <summary>
        /// Returns line gained and stamina spent for one span of holding the reel. factor lerps
        /// from 1 down to SkillCostShare with skill clamped to 0..1.
        /// </summary>
        public static ReelStep Hold(bool struggling, float seconds, float skill, FishPull fish, FishingRules rules)
        {
            var factor = Lerp(1f, rules.SkillCostShare, skill);
            // While the fish struggles, no line comes in and stamina drains at the stall rate.
            // Defaults at skill 0.5 give factor 0.6, so half a second costs 2 * 0.6 * 0.5 = 0.6.
            if (struggling) return new ReelStep(0f, rules.StallStaminaPerSecond * factor * seconds);
            // Otherwise line comes in at a speed between ReelSpeed and ReelSpeedMaxSkill (4 per
            // second at skill 0.5 by default), and stamina scales with the fish's rest stamina,
            // the reel share, quality and factor.
            return new ReelStep(Lerp(rules.ReelSpeed, rules.ReelSpeedMaxSkill, skill) * seconds, (fish.RestStamina * rules.ReelStaminaShare) * fish.Quality * factor * seconds);
        }
        public static float StaminaFigureWhileResting(FishingRules rules, float restStamina) => restStamina * rules.ReelStaminaShare;
        public static float HookedStaminaPerSecond(FishingRules rules, float gameFigure) => gameFigure * rules.ReelStaminaShare;
        /// <summary>
        /// Quality below 1 is treated as 1 so the division never hits zero.
        /// </summary>
        public static float StaminaFigureWhileStruggling(FishingRules rules, int quality)
            => rules.StallStaminaPerSecond / Math.Max(1, quality);
        private static float Lerp(float from, float to, float t)
        {
            if (t < 0f) t = 0f; if (t > 1f) t = 1f;
            return from + (to - from) * t;
        }
    }
    /// <summary>
    /// Setters are private, so a copy from With is the only way to change a value; Default is a
    /// shared instance that With leaves unchanged.
    /// </summary>
    internal sealed class FishingRules
    {
        public bool Bumps { get; private set; }
        public float HookWindow { get; private set; } = 1.5f;
        public float WaitMin { get; private set; } = 10f;
        public float WaitMax { get; private set; } = 30f;
        public float StallStaminaPerSecond { get; private set; } = 2f;
        public float ReelStaminaShare { get; private set; } = 1f;
        public bool Tension { get; private set; } = true;
        public float SnapSeconds { get; private set; } = 1f;
        public float EaseSeconds { get; private set; } = 1f;
        public float RunSpeed { get; private set; } = 2f;
        public bool PullBySpeed { get; private set; } = true;
        public bool BiomeFishOnBait { get; private set; } = true;
        public float ReelSpeed { get; private set; } = 2f;
        public float ReelSpeedMaxSkill { get; private set; } = 6f;
        public float SkillCostShare { get; private set; } = 0.2f;
        public float CalmReach { get; private set; } = 48f;
        public float CalmKeep { get; private set; } = 0.1f;
        public float SignContrast { get; private set; } = 1f;
        public bool StruggleWarning { get; private set; } = true;
        public bool Heave { get; private set; } = true;
        public bool Schools { get; private set; } = true;
        public bool CallWorldFish { get; private set; } = true;
        public bool Wary { get; private set; } = true;
        public float Hearing { get; private set; } = 0.35f;
        public int FrightToLeave { get; private set; } = 8;
        public double MostGivingUp { get; private set; } = 0.3;
        public bool BaitLost { get; private set; } = true;
        public double[] BaitTakeChances { get; private set; } = { 0.10, 0.40, 0.90, 0.98 };
        public float OutOfSight { get; private set; } = 40f;
        public float DiveDepth { get; private set; } = 4f;
        public float LeaveBackstop { get; private set; } = 30f;
        /// <summary>
        /// Each non-null argument replaces that field on the copy, and null keeps the source value.
        /// ReelSpeed, ReelSpeedMaxSkill, SkillCostShare, OutOfSight and DiveDepth have no parameter
        /// and always carry over.
        /// </summary>
        public FishingRules With(float? hookWindow = null, float? waitMin = null, float? waitMax = null,
            float? stallStaminaPerSecond = null, float? calmReach = null, float? calmKeep = null, float? signContrast = null, bool? struggleWarning = null,
            bool? heave = null, bool? schools = null, bool? bumps = null, float? leaveBackstop = null,
            bool? tension = null, float? snapSeconds = null, float? easeSeconds = null, float? runSpeed = null,
            bool? callWorldFish = null, bool? wary = null, bool? baitLost = null, bool? pullBySpeed = null, bool? biomeFishOnBait = null,
            float? reelStaminaShare = null,
            float? hearing = null, int? frightToLeave = null, double? mostGivingUp = null, double[] baitTakeChances = null)
        {
            // MemberwiseClone is shallow, so without a new baitTakeChances the copy shares the
            // same array as the source.
            var copy = (FishingRules)MemberwiseClone();
            copy.ReelStaminaShare = reelStaminaShare ?? ReelStaminaShare;
            copy.Hearing = hearing ?? Hearing;
            copy.FrightToLeave = frightToLeave ?? FrightToLeave;
            copy.MostGivingUp = mostGivingUp ?? MostGivingUp;
            copy.BaitTakeChances = baitTakeChances ?? BaitTakeChances;
            copy.CallWorldFish = callWorldFish ?? CallWorldFish;
            copy.Wary = wary ?? Wary;
            copy.BaitLost = baitLost ?? BaitLost;
            copy.Tension = tension ?? Tension;
            copy.SnapSeconds = snapSeconds ?? SnapSeconds;
            copy.EaseSeconds = easeSeconds ?? EaseSeconds;
            copy.RunSpeed = runSpeed ?? RunSpeed;
            copy.PullBySpeed = pullBySpeed ?? PullBySpeed;
            copy.BiomeFishOnBait = biomeFishOnBait ?? BiomeFishOnBait;
            copy.LeaveBackstop = leaveBackstop ?? LeaveBackstop;
            copy.Schools = schools ?? Schools;
            copy.Bumps = bumps ?? Bumps;
            copy.HookWindow = hookWindow ?? HookWindow;
            copy.WaitMin = waitMin ?? WaitMin;
            copy.WaitMax = waitMax ?? WaitMax;
            copy.StallStaminaPerSecond = stallStaminaPerSecond ?? StallStaminaPerSecond;
            copy.CalmReach = calmReach ?? CalmReach;
            copy.CalmKeep = calmKeep ?? CalmKeep;
            copy.SignContrast = signContrast ?? SignContrast;
            copy.StruggleWarning = struggleWarning ?? StruggleWarning;
            copy.Heave = heave ?? Heave;
            return copy;
        }
        public static readonly FishingRules Default = new FishingRules();
    }
}

namespace Rodnarok
{
    internal static class FloatWisp
    {
        public const bool OnByDefault = true;
        public const float SearchRadius = 1.5f, SearchHeight = 1.4f, SearchBob = 0.35f, SearchTurn = 0.7f;
        public const float DipEvery = 4f, DipLength = 1.1f, DipLow = 0.4f;
        public const float FocusHeight = 0.45f, FollowHeight = 0.8f;
        public const float FlareStart = 2.2f, FollowBright = 1.3f;
        public const float HandBack = 6f, PocketRange = 6f;
        /// <summary>
        /// Never less than 0.5, even when drift exceeds the leash.
        /// </summary>
        public static float HandBackWithin(float leash, float drift) => Math.Max(0.5f, leash - drift);
        /// <summary>
        /// Guards while the float is out and either a fish is hooked or the school has not left.
        /// </summary>
        public static bool Guards(bool floatOut, bool schoolLeft, bool hooked) => floatOut && (hooked || !schoolLeft);
        /// <summary>
        /// Hooked outranks biting, so a hooked fish always gives Follow. With no float out the task
        /// is Home regardless of the other flags.
        /// </summary>
        public static WispTask Task(bool floatOut, bool biting, bool hooked)
        {
            if (!floatOut) return WispTask.Home;
            if (hooked) return WispTask.Follow;
            return biting ? WispTask.Focus : WispTask.Search;
        }
        public static (float X, float Y, float Z) Offset(WispTask task, float time)
        {
            switch (task)
            {
                // Circles at SearchTurn radians per second on a radius that breathes between 75%
                // and 100% of SearchRadius while the height bobs.
                case WispTask.Search:
                {
                    var turn = time * SearchTurn;
                    var reach = SearchRadius * (0.75f + 0.25f * (float)Math.Sin(time * 0.45f));
                    var height = SearchHeight + SearchBob * (float)Math.Sin(time * 1.3f);
                    // Positive only in the last DipLength seconds of each DipEvery cycle (here 2.9
                    // to 4 s). During that span a half sine pulls the height down to DipLow and
                    // back.
                    var cycle = (time % DipEvery) - (DipEvery - DipLength);
                    if (cycle > 0f)
                    {
                        var dip = (float)Math.Sin(Math.PI * cycle / DipLength);
                        height += (DipLow - height) * dip;
                    }
                    return (reach * (float)Math.Cos(turn), height, reach * (float)Math.Sin(turn));
                }
                case WispTask.Focus:
                    // A tight, fast circle of 0.05 around a fixed height.
                    return (0.05f * (float)Math.Sin(time * 9f), FocusHeight, 0.05f * (float)Math.Cos(time * 9f));
                case WispTask.Follow:
                    return (0.2f * (float)Math.Sin(time * 1.7f), FollowHeight, 0.2f * (float)Math.Cos(time * 1.1f));
                // Home, Return and any other task sit on the anchor point with no offset.
                default:
                    return (0f, 0f, 0f);
            }
        }
        /// <summary>
        /// Larger values make the wisp accelerate harder and, through WispMotion, also scale its
        /// friction.
        /// </summary>
        public static float Pull(WispTask task)
        {
            switch (task)
            {
                case WispTask.Focus: return 3f;
                case WispTask.Follow: return 2f;
                case WispTask.Return: return 1.5f;
                default: return 1f;
            }
        }
        public static float Brightness(WispTask task, float sinceBite, float window)
        {
            switch (task)
            {
                case WispTask.Focus:
                    // Right after a bite it flares at FlareStart and fades linearly to
                    // FollowBright over the window: halfway through it is 1.75. Outside the
                    // window, or with a non-positive window, it holds FollowBright.
                    return sinceBite >= 0f && window > 0f && sinceBite < window ? FlareStart - (FlareStart - FollowBright) * (sinceBite / window) : FollowBright;
                case WispTask.Follow:
                    return FollowBright;
                default:
                    return 1f;
            }
        }
    }
    internal struct WispMotion
    {
        private const float GameStep = 0.02f;
        public float X, Y, Z, VX, VY, VZ;
        public WispMotion(float x, float y, float z) { X = x; Y = y; Z = z; VX = VY = VZ = 0f; }
        /// <summary>
        /// Advances one frame: accelerates toward the target, caps the speed, applies friction,
        /// then moves.
        /// </summary>
        public void Step(float toX, float toY, float toZ, float acceleration, float topSpeed, float friction, float pull, float seconds)
        {
            var dx = toX - X; var dy = toY - Y; var dz = toZ - Z;
            var gap = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (gap > 1e-5f)
            {
                // Dividing by gap turns the offset into a unit direction, so the push does not
                // depend on distance. Targets closer than 1e-5 get no push, which avoids dividing
                // by zero.
                var push = acceleration * pull * seconds / gap;
                VX += dx * push; VY += dy * push; VZ += dz * push;
            }
            var speed = (float)Math.Sqrt(VX * VX + VY * VY + VZ * VZ);
            if (speed > topSpeed) { var cut = topSpeed / speed; VX *= cut; VY *= cut; VZ *= cut; }
            // Friction is defined per 0.02 s step and raised to the number of such steps in this
            // frame, so damping does not depend on frame rate. With friction 0.1, pull 2 and 0.04
            // s, keep is 0.8 squared = 0.64. friction * pull of 1 or more stops the wisp outright.
            var keep = (float)Math.Pow(Math.Max(0f, 1f - friction * pull), seconds / GameStep);
            VX *= keep; VY *= keep; VZ *= keep;
            X += VX * seconds; Y += VY * seconds; Z += VZ * seconds;
        }
    }
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
    internal sealed class ForTestAttribute : Attribute { }
}
