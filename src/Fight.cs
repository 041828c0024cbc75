namespace Rodnarok
{
    /// <summary>The reeling fight: how much line comes in and what it costs.</summary>
    internal static class Fight
    {
        /// <summary>One step of holding the rod. A struggling fish gives no line and
        /// costs the stall rate; a resting one is reeled in at a speed growing with
        /// skill. Skill lowers the stamina cost either way.</summary>
        public static ReelStep Hold(bool struggling, float seconds, float skill, FishPull fish, FishingRules rules)
        {
            // Skill is held to 0..1; at full skill only SkillCostShare of the cost is paid.
            var costShare = Lerp(1f, rules.SkillCostShare, skill);
            if (struggling)
                return new ReelStep(0f, rules.StallStaminaPerSecond * costShare * seconds);
            // E.g. half skill over 1 s winds 4 m, and costs RestStamina times Quality times 0.6.
            return new ReelStep(Lerp(rules.ReelSpeed, rules.ReelSpeedMaxSkill, skill) * seconds,
                fish.RestStamina * fish.Quality * costShare * seconds);
        }

        /// <summary>
        /// A per-quality figure; quality 0 or less divides by 1.
        /// </summary>
        public static float StaminaFigureWhileStruggling(FishingRules rules, int quality)
            => rules.StallStaminaPerSecond / System.Math.Max(1, quality);

        private static float Lerp(float from, float to, float t)
        {
            if (t < 0f) t = 0f;
            if (t > 1f) t = 1f;
            return from + (to - from) * t;
        }
    }
}
