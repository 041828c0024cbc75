using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    internal static class Heaves
    {
        /// <summary>
        /// One heave in progress. Until ends the pull, and Way is the unit horizontal direction to
        /// the rod tip. Each body has its sideways velocity zeroed once afterwards, and the entry
        /// goes when both flags are set.
        /// </summary>
        private struct Lift
        {
            public float Until;
            public Vector3 Way;
            public bool FishStopped;
            public bool FloatStopped;
        }

        private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");
        private static readonly AccessTools.FieldRef<FishingFloat, Rigidbody> FloatBody =
            AccessTools.FieldRefAccess<FishingFloat, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Fish, Rigidbody> FishBody =
            AccessTools.FieldRefAccess<Fish, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Fish, float> NextEscape =
            AccessTools.FieldRefAccess<Fish, float>("m_nextEscape");
        private static readonly Dictionary<Fish, Lift> Lifts = new Dictionary<Fish, Lift>();

        // A heave that did not stick reads as the game reading it: the rod comes up sharp
        // and comes back the same and sits a touch slow.
        public static float RefusedAt { get; private set; } = float.NegativeInfinity;

        // The line that will not come in: watched without standing in the world to see it.
        [ForTest]
        public static int LiftedForTest { get; private set; }
        [ForTest]
        public static int StrainedForTest { get; private set; }
        [ForTest]
        public static int JoltedForTest { get; private set; }

        // The pull it met and the pull it came through with, to read against the mess
        // that uses it.
        [ForTest]
        public static (float Slack, float Strain, float Out) LastJoltForTest { get; private set; }

        // Paying attention to the line that did not give.
        [ForTest]
        public static int RefusedForTest { get; private set; }
        [ForTest]
        public static int NoStaminaForTest { get; private set; }

        // The rod up is carried into the wisps, so they veer off on the course it is held
        // on instead of turning where they are told to go.
        [ForTest]
        public static bool RodHeldUpForTest(Humanoid humanoid)
        {
            return InternalBlocking(humanoid);
        }

        public static void Tick()
        {
            if (Player.m_localPlayer != null)
            {
                Pose(Player.m_localPlayer);
            }
        }

        // A player's grip, for doing anything to them that would look wrong without it:
        // nothing while he is holding his rod.
        [ForTest]
        public static bool PosingForTest(Humanoid humanoid)
        {
            return humanoid != null && Poses.ContainsKey(humanoid);
        }

        // What holding blocking up means to the character: CalculateLeftItem gives the rod
        // its raised pose while it is up and the equipments' while it is not. The game's
        // own flag, at the rest the mod already shows it at.
        private static bool InternalBlocking(Humanoid humanoid)
        {
            return humanoid != null && BlockingShown(humanoid);
        }
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animation =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Humanoid, bool> BlockingShown =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_internalBlockingState");
        // The blocking state as the animator holds it.
        private static readonly int RaisedHash = ZSyncAnimation.GetHash("blocking");
        // Where each player's grip stands for this stretch of a second, by whose it is.
        // The bool tells which made it: a heave both feels its own pattern and refuses one
        // by name, and a player only ever has the one posing at a time.
        private static readonly Dictionary<Humanoid, (float Since, bool Raised, bool Twitch)> Poses =
            new Dictionary<Humanoid, (float Since, bool Raised, bool Twitch)>();

        // Which frames, of how many posed, were the rod pushed down: watched without
        // reaching in for the animator's own pose.
        [ForTest]
        public static int PoseRaisedForTest { get; private set; }
        [ForTest]
        public static int TwitchFramesForTest { get; private set; }

        // Holding blocking up and sitting still, as a frame sees it: what
        // UpdateBlockingState holds the character at.
        public static void Pose(Humanoid humanoid)
        {
            // A grip was handed over and still runs; the blocking animation is held over
            // it for as long as it takes to run out.
            if (!Poses.TryGetValue(humanoid, out var pose))
            {
                return;
            }

            var animator = Animation(humanoid);
            if (animator == null)
            {
                // Without an animator there is nothing to drive, so the pose is dropped.
                Poses.Remove(humanoid);
                return;
            }

            var elapsed = Time.time - pose.Since;
            if (pose.Twitch ? Heave.TwitchOver(elapsed) : Heave.PoseOver(pose.Raised, elapsed))
            {
                Poses.Remove(humanoid);
                // When the pose runs out, the animator goes back to the real blocking state so it
                // is not left showing the pose.
                animator.SetBool(RaisedHash, InternalBlocking(humanoid));
                return;
            }

            var show = pose.Twitch
                ? Heave.TwitchRaised(pose.Raised, elapsed)
                : Heave.RodRaised(pose.Raised, elapsed);
            animator.SetBool(RaisedHash, show);
            if (pose.Twitch)
            {
                TwitchFramesForTest++;
            }
            else if (show)
            {
                PoseRaisedForTest++;
            }
        }

        public static void Pressed(Player player)
        {
            if (player == null || player != Player.m_localPlayer)
            {
                return;
            }
            var rules = PlayRules.Now;
            foreach (var ff in FishingFloat.GetAllInstances())
            {
                // Only floats this player owns both by line and on the network are considered.
                if (ff == null || Lines.OwnerOf(ff) != player)
                {
                    continue;
                }
                var view = ff.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    continue;
                }
                // The method returns at the first such float, so one float is handled per press,
                // and finding nothing hooked ends the search.
                var fish = ff.GetCatch();
                if (fish == null || !rules.Heave)
                {
                    return; // nothing on the line to heave
                }

                // What standing in to wind in costs: the cost of firing that rod, which
                // the game stops you doing with it.
                var cost = CostFor(player);

                var result = Heave.OnPress(rules.Heave, true, fish.IsEscaping(), IsLifting(fish),
                    rules.Tension, Heave.StaminaEnough(player.GetStamina(), cost), HeaveSlackOut(fish));

                if (result == Heave.Pressed.Lifts)
                {
                    var tip = Utils.FindChild(player.transform, "_RodTop", Utils.IterativeSearchType.DepthFirst);
                    // Falls back to the player's position when the rod has no tip. Height is
                    // dropped so the pull is horizontal.
                    var towards = (tip != null ? tip.position : player.transform.position) - fish.transform.position;
                    towards.y = 0f;
                    // Under 0.1 units sideways between tip and fish, this returns before any
                    // stamina is spent.
                    if (towards.sqrMagnitude < 0.01f)
                    {
                        return; // the rod tip is right over the fish: nothing to pull towards
                    }

                    player.UseStamina(cost);
                    // LiftSeconds of pull, the same span used to shorten the escape rest.
                    Lifts[fish] = new Lift { Until = Time.time + Heave.LiftSeconds, Way = towards.normalized };
                    Poses[player] = (Time.time, InternalBlocking(player), false);
                    var fishView = fish.GetComponent<ZNetView>();
                    // Escape timing is written only where this client owns the fish.
                    if (fishView != null && fishView.IsValid() && fishView.IsOwner())
                    {
                        NextEscape(fish) = Heave.ShortenRest(NextEscape(fish), Time.time + Heave.LiftSeconds);
                    }
                    LiftedForTest++;
                }
                else if (result == Heave.Pressed.Refused)
                {
                    // A pull has been put on it recently, but not within this window:
                    // holding and swinging are the same button, and a swing does not say
                    // what it was aimed at. The rod says nothing and does not burn the
                    // press.
                    Poses[player] = (Time.time, InternalBlocking(player), true);
                    RefusedAt = Time.time;
                    RefusedForTest++;
                }
                else if (result == Heave.Pressed.NoStamina)
                {
                    if (Hud.instance != null)
                    {
                        Hud.instance.StaminaBarEmptyFlash();
                    }
                    NoStaminaForTest++;
                }
                else if (result == Heave.Pressed.Strains)
                {
                    // The rod does not edge in: it holds and waits for the fish to decide
                    // it wants more line out.
                    Lines.Strain(ff, Heave.StruggleHeave(Lines.StrainOf(ff)));
                    StrainedForTest++;
                }
                return;
            }
        }

        // What standing in to heave costs: the cost of firing the rod, which is what the
        // game stops you doing with it.
        public static float CostFor(Player player)
        {
            var weapon = player != null ? player.GetCurrentWeapon() : null;
            if (weapon == null)
            {
                // No weapon, or a secondary attack with no stamina cost, makes the heave free.
                return 0f;
            }
            var stamina = weapon.m_shared.m_secondaryAttack.m_attackStamina;
            if (stamina <= 0f)
            {
                return 0f;
            }
            // The equipment modifier adds to 1, so a cost of 10 with a modifier of -0.2 becomes 8.
            // Status effects adjust it next and fishing skill last.
            stamina *= 1f + player.GetEquipmentAttackStaminaModifier();
            player.GetSEMan().ModifyAttackStaminaUsage(stamina, ref stamina, true);
            return Heave.Cost(stamina, player.GetSkillFactor(Skills.SkillType.Fishing));
        }

        public static bool IsLifting(Fish fish)
        {
            // True only inside the pull time, though the entry can outlive it until both bodies
            // have been stopped.
            return fish != null && Lifts.TryGetValue(fish, out var lift) && Time.time < lift.Until;
        }

        // Each frame's doing of the pending heaves: the fish on a slack line is held still,
        // and its own move is not needed with a heave underway. Step returns the strain,
        // a struggle starting on a slack line met as a jolt.

        private static readonly HashSet<Fish> Slack = new HashSet<Fish>();
        public static float HeaveSlackOf(Fish fish)
        {
            return fish != null && HeaveSlack.TryGetValue(fish, out var slackLength) ? slackLength : 0f;
        }

        // Which guards each slacking float's length, whatever the fish does about it.
        private static readonly Dictionary<Fish, float> HeaveSlack = new Dictionary<Fish, float>();
        public static bool HeaveSlackOut(Fish fish)
        {
            return Heave.HasSlack(HeaveSlackOf(fish));
        }

        // On a net pull only. Walking towards a fish is caught by the move it shows, so it
        // keeps its distance -- a distance that does not move lets it keep out of reach --
        // and anything that takes the line off it is caught by the fish being hooked,
        // which ends that beneath it. Held still by anything but a line that will not give,
        // this mod heaves on it and stops bothering, as the game's own pull does.
        public static bool OnSlack(Fish fish)
        {
            return fish != null && Slack.Contains(fish);
        }
        public static void MoveFish(Fish fish)
        {
            if (!Lifts.TryGetValue(fish, out var lift))
            {
                return;
            }
            var body = FishBody(fish);
            // Ends early on an escape or unhooking, not only at Until.
            if (Time.time >= lift.Until || fish.IsEscaping() || !fish.IsHooked())
            {
                if (!lift.FishStopped && body != null)
                {
                    // Keeps its own falling speed but not the sideways push towards the float.
                    body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
                }
                lift.FishStopped = true;
                if (lift.FloatStopped || !fish.IsHooked())
                {
                    // An unhooked fish drops its entry at once, without waiting for the float
                    // side.
                    Lifts.Remove(fish);
                }
                else
                {
                    // Lift is a struct, so the changed copy must be written back to keep the flag.
                    Lifts[fish] = lift;
                }
                return;
            }
            if (body == null)
            {
                return;
            }

            var velocity = lift.Way * Heave.LiftSpeed;
            // Vertical speed is kept from the body, and only the horizontal part is set to the
            // pull.
            velocity.y = body.linearVelocity.y;
            body.linearVelocity = velocity;
        }
        public static float Step(FishingFloat ff, Fish fish, Character owner, float strain, bool struggleStarts, bool holding, FishingRules rules)
        {
            var lifting = false;
            if (Lifts.TryGetValue(fish, out var lift))
            {
                var body = FloatBody(ff);
                // Unlike the fish side, hooking is not checked here.
                lifting = Time.time < lift.Until && !fish.IsEscaping();
                if (lifting)
                {
                    // Keeps its own bobbing up and down: only the sideways push is replaced.
                    if (body != null)
                    {
                        var velocity = lift.Way * Heave.LiftSpeed;
                        velocity.y = body.linearVelocity.y;
                        body.linearVelocity = velocity;
                    }
                }
                else if (!lift.FloatStopped)
                {
                    if (body != null)
                    {
                        body.linearVelocity = new Vector3(0f, body.linearVelocity.y, 0f);
                    }
                    lift.FloatStopped = true;
                    if (lift.FishStopped)
                    {
                        Lifts.Remove(fish);
                    }
                    else
                    {
                        // Written back, as Lift is a struct.
                        Lifts[fish] = lift;
                    }
                }
            }

            var tip = owner != null
                ? Utils.FindChild(owner.transform, "_RodTop", Utils.IterativeSearchType.DepthFirst)
                : null;
            // Slack counts as zero when the owner or rod tip is missing.
            var slack = tip != null ? Heave.Slack(LineLength(ff), Vector3.Distance(tip.position, ff.transform.position)) : 0f;
            // The Slack set is filled only while heaving is enabled.
            if (Heave.HasSlack(slack) && rules.Heave)
            {
                Slack.Add(fish);
            }
            else
            {
                Slack.Remove(fish);
            }
            // Carried from the previous frame through Unwound. Turning heaving off makes it zero
            // and removes the entry.
            var heaveSlack = rules.Heave ? Heave.Unwound(HeaveSlackOf(fish), slack, lifting) : 0f;
            if (heaveSlack > 0f)
            {
                HeaveSlack[fish] = heaveSlack;
            }
            else
            {
                HeaveSlack.Remove(fish);
            }

            // The jolt replaces the strain only when a struggle starts on a slack line with both
            // tension and heaving on.
            if (struggleStarts && rules.Tension && rules.Heave && Heave.HasSlack(slack))
            {
                // A line with nothing in it meets the struggle as a jolt, not as the part
                // that guards the line.
                var given = Heave.Jolt(strain, slack);
                LastJoltForTest = (slack, strain, given);
                JoltedForTest++;
                strain = given;
            }

            if (holding && !fish.IsEscaping() && rules.Heave)
            {
                // Non-players wind at the unskilled rate.
                var skill = owner is Player player ? player.GetSkillFactor(Skills.SkillType.Fishing) : 0f;
                // With a pull speed of 1, a max-skill speed of 3 and skill 0.5, the speed is 2.
                var speed = Mathf.Lerp(ff.m_pullLineSpeed, ff.m_pullLineSpeedMaxSkill, skill);
                // Takes off the extra line WindExtra gives for one fixed step.
                LineLength(ff) -= Heave.WindExtra(slack, speed, Time.fixedDeltaTime);
            }

            return strain;
        }
        public static void Forget(Fish fish)
        {
            if (fish == null)
            {
                return;
            }
            // Drops all three per-fish records, and a null fish is ignored.
            Lifts.Remove(fish);
            Slack.Remove(fish);
            HeaveSlack.Remove(fish);
        }
        public static void Clear()
        {
            Lifts.Clear();
            Slack.Clear();
            HeaveSlack.Clear();
            // Clear also drops every pose, along with the per-fish records.
            Poses.Clear();
            RefusedAt = float.NegativeInfinity;
        }

    }
}
