namespace Rodnarok
{
    /// <summary>
    /// Tuning knobs for waiting, striking and fighting.
    /// </summary>
    internal sealed class FishingRules
    {
        /// <summary>
        /// Shared defaults; With returns changed copies, leaving this one as it is.
        /// </summary>
        public static readonly FishingRules Default = new FishingRules();

        public bool Bumps { get; private set; }

        /// <summary>
        /// A copy with the given values changed; a null keeps the current value.
        /// </summary>
        public FishingRules With(float? hookWindow = null, float? waitMin = null,
            float? waitMax = null, float? stallStaminaPerSecond = null,
            float? calmReach = null, float? calmKeep = null, bool? schools = null,
            bool? bumps = null, float? leaveBackstop = null, bool? tension = null,
            float? snapSeconds = null, float? easeSeconds = null, float? runSpeed = null,
            bool? callWorldFish = null, bool? wary = null, bool? baitLost = null,
            bool? pullBySpeed = null, bool? biomeFishOnBait = null)
        {
            // Starts from a shallow copy, so any settings not listed are carried over unchanged.
            var rules = (FishingRules)MemberwiseClone();
            rules.CallWorldFish = callWorldFish ?? CallWorldFish;
            rules.Wary = wary ?? Wary;
            rules.BaitLost = baitLost ?? BaitLost;
            rules.Tension = tension ?? Tension;
            rules.SnapSeconds = snapSeconds ?? SnapSeconds;
            rules.EaseSeconds = easeSeconds ?? EaseSeconds;
            rules.RunSpeed = runSpeed ?? RunSpeed;
            rules.PullBySpeed = pullBySpeed ?? PullBySpeed;
            rules.BiomeFishOnBait = biomeFishOnBait ?? BiomeFishOnBait;
            rules.LeaveBackstop = leaveBackstop ?? LeaveBackstop;
            rules.Schools = schools ?? Schools;
            rules.Bumps = bumps ?? Bumps;
            rules.HookWindow = hookWindow ?? HookWindow;
            rules.WaitMin = waitMin ?? WaitMin;
            rules.WaitMax = waitMax ?? WaitMax;
            rules.StallStaminaPerSecond = stallStaminaPerSecond ?? StallStaminaPerSecond;
            rules.CalmReach = calmReach ?? CalmReach;
            rules.CalmKeep = calmKeep ?? CalmKeep;
            return rules;
        }

        /// <summary>Seconds from a bite until it counts as missed.</summary>
        public float HookWindow { get; private set; } = 1.5f;

        /// <summary>Shortest and longest wait for a bite, in seconds.</summary>
        public float WaitMin { get; private set; } = 10f;

        /// <summary>
        /// Longest wait for a bite, in seconds.
        /// </summary>
        public float WaitMax { get; private set; } = 30f;

        /// <summary>Stamina each second a fish struggles.</summary>
        public float StallStaminaPerSecond { get; private set; } = 2f;

        public bool Tension { get; private set; } = true;

        public float SnapSeconds { get; private set; } = 1f;

        public float EaseSeconds { get; private set; } = 1f;

        public float RunSpeed { get; private set; } = 2f;

        public bool PullBySpeed { get; private set; } = true;

        /// <summary>Whether plain bait also calls the fish of the biome.</summary>
        public bool BiomeFishOnBait { get; private set; } = true;

        /// <summary>Metres of line wound in each second at no skill.</summary>
        public float ReelSpeed { get; private set; } = 2f;

        // Metres of line wound in each second at maximum skill.
        public float ReelSpeedMaxSkill { get; private set; } = 6f;

        /// <summary>The share of the stamina cost left at maximum skill.</summary>
        public float SkillCostShare { get; private set; } = 0.2f;

        /// <summary>
        /// Distance from a stand within which water corners are calmed.
        /// </summary>
        public float CalmReach { get; private set; } = 48f;

        /// <summary>The share of the water's depth kept where it is calmed.</summary>
        public float CalmKeep { get; private set; } = 0.1f;

        /// <summary>Whether fish come in schools.</summary>
        public bool Schools { get; private set; } = true;

        public bool CallWorldFish { get; private set; } = true;

        public bool Wary { get; private set; } = true;

        public bool BaitLost { get; private set; } = true;

        /// <summary>The distance from the nearest player beyond which a school's fish
        /// is removed once the float is gone.</summary>
        public float OutOfSight { get; private set; } = 40f;

        /// <summary>The depth below the surface at which a school's fish is removed
        /// once the float is gone.</summary>
        public float DiveDepth { get; private set; } = 4f;

        /// <summary>Seconds after the float is gone when a school's fish is removed
        /// regardless.</summary>
        public float LeaveBackstop { get; private set; } = 30f;
    }
}
