using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Rodnarok
{
    /// <summary>
    /// The line, between the fish and the rod: how taut it is and when it snaps.
    ///
    /// Every physics step a hooked fish's struggle becomes a strain that builds into
    /// a line that has to be let go before it breaks.
    /// </summary>
    internal static class Lines
    {
        private sealed class Line
        {
            public Fish Fish;
            public float Strain;

            /// <summary>The fish's own speed, from the bestiary.</summary>
            public float FishSpeed;

            /// <summary>While the fish struggles: its runs and the line they took.</summary>
            public bool Struggling;
            public int Runs;
            public float RunMetres;

            /// <summary>While the fish is running.</summary>
            public float RunSeconds;

            /// <summary>While it struggles and the rod holds it.</summary>
            public float HeldSeconds;

            /// <summary>Runs with the block button down that the game did not count as blocking.</summary>
            public int NotCounted;
            public string NotCountedWhy;
            public int OutOfStamina;
        }

        /// <summary>How hard each active float's line is being pulled.</summary>
        private static readonly Dictionary<FishingFloat, Line> Strains = new Dictionary<FishingFloat, Line>();

        /// <summary>Fish the line is paying out to, with their speed; the fish reads it.</summary>
        private static readonly Dictionary<Fish, float> Running = new Dictionary<Fish, float>();

        private static readonly Func<FishingFloat, Character> Owner =
            AccessTools.MethodDelegate<Func<FishingFloat, Character>>(
                AccessTools.Method(typeof(FishingFloat), "GetOwner"));

        private static readonly AccessTools.FieldRef<FishingFloat, float> LineLength =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_lineLength");

        /// <summary>Announces the break on the character, the way the game does when a fish lets go.</summary>
        private static readonly Action<FishingFloat, string, bool> Message =
            AccessTools.MethodDelegate<Action<FishingFloat, string, bool>>(
                AccessTools.Method(typeof(FishingFloat), "Message"));

        /// <summary>The player's block button, as the game last read it: whether the count came out as blocking is the other half.</summary>
        private static readonly AccessTools.FieldRef<Character, bool> BlockPressed =
            AccessTools.FieldRefAccess<Character, bool>("m_blocking");

        /// <summary>Set while our own break sends the game's message, so it is not told twice.</summary>
        private static bool _snapping;

        /// <returns>How much line this float's struggle has built, 0 when it is none of ours</returns>
        public static float StrainOf(FishingFloat ff)
        {
            return ff != null && Strains.TryGetValue(ff, out Line line) ? line.Strain : 0f;
        }

        /// <returns>The character holding the float's line</returns>
        public static Character OwnerOf(FishingFloat ff) => Owner(ff);

        /// <summary>Sets the strain on the float's tracked line, as a heave during a struggle does.</summary>
        public static void Strain(FishingFloat ff, float strain)
        {
            if (ff != null && Strains.TryGetValue(ff, out Line line))
            {
                line.Strain = strain;
            }
        }

        /// <returns>Whether the fish is paying out line, for the fish's own controller to read</returns>
        public static bool IsRunning(Fish fish)
        {
            return fish != null && Running.ContainsKey(fish);
        }

        /// <returns>The speed the fish is paying out line at, 0 when it is not running</returns>
        public static float RunSpeedOf(Fish fish)
        {
            return fish != null && Running.TryGetValue(fish, out float speed) ? speed : 0f;
        }

        /// <summary>
        /// Once per fixed step: this float's struggle becomes line strain and its runs become
        /// line out - while it is ours to hold, which is when this client owns the float.
        /// The strain crosses its threshold and the line goes, with the game's own
        /// message, break effect and destroy.
        /// </summary>
        public static void Step(FishingFloat ff)
        {
            ZNetView view = ff != null ? ff.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                Forget(ff);
                return;
            }

            Fish fish = ff.GetCatch();
            Character owner = Owner(ff);
            if (fish == null || owner == null)
            {
                // What was held is gone: its strain goes with it rather than counting against the next catch.
                Forget(ff);
                return;
            }

            Line line;
            // A different fish on the same float starts a fresh line, and the old fish stops
            // reading as running.
            if (!Strains.TryGetValue(ff, out line) || line.Fish != fish)
            {
                if (line != null && line.Fish != null)
                {
                    Running.Remove(line.Fish);
                }
                // An unknown fish, or no bestiary at all, gives a speed of 0.
                line = new Line { Fish = fish, FishSpeed = FishBook.Current?.Speed(Utils.GetPrefabName(fish.gameObject)) ?? 0f };
                Strains[ff] = line;
            }

            FishingRules rules = PlayRules.Now;
            bool struggling = fish.IsEscaping();
            // Holding the block without stamina does not count as holding the line.
            bool blocking = owner.IsBlocking() && owner.HaveStamina();
            float dt = Time.fixedDeltaTime;

            // A struggle is counted whole: how long it lasted, how much it ran and how
            // long the rod held it.
            bool struggleStarts = struggling && !line.Struggling;
            if (line.Struggling && !struggling)
            {
                TellStruggle(ff, line, "it rests");
            }
            if (struggling && !line.Struggling)
            {
                StartStruggle(line);
            }

            line.Strain = Tension.Step(line.Strain, struggling, blocking, dt, line.FishSpeed, rules);
            line.Strain = Heaves.Step(ff, fish, owner, line.Strain, struggleStarts, blocking, rules);
            // A snap returns at once: the float is destroyed, so nothing after this may touch it.
            if (Tension.Snaps(line.Strain))
            {
                if (line.Struggling)
                {
                    TellStruggle(ff, line, "the line snapped");
                }
                Snap(ff, fish, view);
                return;
            }

            if (struggling && blocking)
            {
                line.HeldSeconds += dt;
            }

            float paid = Tension.LineOut(line.Strain, struggling, blocking, dt, line.FishSpeed, rules);
            if (paid > 0f)
            {
                // A run is counted only on the step that starts paying out line, not on every step
                // of it.
                if (!Running.ContainsKey(fish))
                {
                    CountRun(owner, line);
                }
                // The fish reads metres per second: for example, 0.05 m paid over a 0.02 s step
                // reads as 2.5.
                Running[fish] = paid / dt;
                LineLength(ff) += paid;
                line.RunMetres += paid;
                line.RunSeconds += dt;
            }
            else
            {
                Running.Remove(fish);
            }
        }

        private static void StartStruggle(Line line)
        {
            line.Struggling = true;
            line.Runs = 0;
            line.RunMetres = 0f;
            line.RunSeconds = 0f;
            line.HeldSeconds = 0f;
            line.NotCounted = 0;
            line.NotCountedWhy = null;
            line.OutOfStamina = 0;
        }

        /// <summary>The game's decline to count a run is worth saying aloud, because it names what actually happened.</summary>
        private static void CountRun(Character owner, Line line)
        {
            line.Runs++;
            // Runs without the block button down need no explanation.
            if (!BlockPressed(owner))
            {
                return;
            }
            // The button is down and the game does take it as blocking, so the line ran only
            // because stamina was out.
            if (owner.IsBlocking())
            {
                line.OutOfStamina++;
                return;
            }
            line.NotCounted++;
            line.NotCountedWhy = (owner.InAttack() ? "attacking, " : "")
                + (owner.InDodge() ? "dodging, " : "")
                + (owner.InPlaceMode() ? "building, " : "")
                + (owner.IsEncumbered() ? "overweight, " : "")
                + (owner.InMinorAction() ? "in a minor action, " : "")
                + (owner.IsStaggering() ? "staggered, " : "")
                + "on " + owner.GetType().Name;
        }

        private static void TellStruggle(FishingFloat ff, Line line, string end)
        {
            line.Struggling = false;
            string text = "A struggle ended, " + end + ": the fish took "
                + line.RunMetres.ToString("0.0", CultureInfo.InvariantCulture) + " m in "
                + line.Runs.ToString(CultureInfo.InvariantCulture) + (line.Runs == 1 ? " run" : " runs")
                + ", eased off " + line.RunSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, held "
                + line.HeldSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s, line "
                + LineLength(ff).ToString("0.0", CultureInfo.InvariantCulture) + " m";
            if (line.NotCounted > 0)
            {
                text += ", " + line.NotCounted.ToString(CultureInfo.InvariantCulture)
                    + " with the block button down but not taken as blocking by the game (last " + line.NotCountedWhy + ")";
            }
            if (line.OutOfStamina > 0)
            {
                text += ", " + line.OutOfStamina.ToString(CultureInfo.InvariantCulture)
                    + " with the block button down and stamina out";
            }
            Log.Info(text);
        }

        /// <summary>How many lines the strain has snapped.</summary>
        [ForTest]
        public static int SnappedForTest { get; private set; }

        /// <summary>
        /// Breaks a line the game's own way: the break message, the fish let go, the
        /// break effect and the float destroyed. The message is sent while
        /// <see cref="_snapping"/> is set, so <see cref="BrokeMessage"/> does not log it again.
        /// </summary>
        private static void Snap(FishingFloat ff, Fish fish, ZNetView view)
        {
            SnappedForTest++;
            Tell(ff, "held through a struggle until the strain snapped it");
            // The tally is dropped before the message, so its logging sees the line as already
            // gone.
            Forget(ff);
            _snapping = true;
            // The flag is cleared even if the message throws, so a later break by the game is
            // still logged.
            try
            {
                Message(ff, "$msg_fishing_linebroke", true);
            }
            finally
            {
                _snapping = false;
            }
            fish.OnHooked(null);
            ff.m_lineBreakEffect.Create(ff.transform.position, Quaternion.identity, null);
            view.Destroy();
        }

        /// <summary>
        /// The game's banner for the game's own break. Patching the message keeps the
        /// reason down where the breaking is, for breaks we did not decide.
        /// </summary>
        public static void BrokeMessage(FishingFloat ff, string msg)
        {
            // Our own snaps are logged in Snap, and only the line-broke message is a break.
            if (_snapping || msg != "$msg_fishing_linebroke")
            {
                return;
            }
            Tell(ff, "the game broke it: the float got more than " + ff.m_breakDistance.ToString("0", CultureInfo.InvariantCulture) + " m farther from the rod tip than the line is long, or more than " + ff.m_maxDistance.ToString("0", CultureInfo.InvariantCulture) + " m away");
        }

        private static void Tell(FishingFloat ff, string why)
        {
            Character owner = Owner(ff);
            Fish fish = ff.GetCatch();
            // Seated is attached to something or sitting on the ground.
            Transform tip = owner != null ? Utils.FindChild(owner.transform, "_RodTop", Utils.IterativeSearchType.DepthFirst) : null;
            Player player = owner as Player;
            bool seated = player != null && (player.IsAttached() || SeatedFishing.SitsOnTheGround(player));
            Log.Info("The line broke, " + why + ": line " + LineLength(ff).ToString("0.0", CultureInfo.InvariantCulture) + " m"
                + (tip != null ? ", float " + Vector3.Distance(tip.position, ff.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m from the rod tip, the tip " + (tip.position.y - ZoneSystem.instance.m_waterLevel).ToString("0.0", CultureInfo.InvariantCulture) + " m above the sea" : ", no rod tip found")
                + (fish != null ? ", the fish " + Vector3.Distance(fish.transform.position, ff.transform.position).ToString("0.0", CultureInfo.InvariantCulture) + " m from the float" + (fish.IsEscaping() ? ", struggling" : ", resting") : ", nothing hooked")
                + ", strain " + StrainOf(ff).ToString("0.00", CultureInfo.InvariantCulture)
                + (owner != null ? ", holding " + owner.IsBlocking().ToString() : "")
                + (player != null ? ", stamina " + player.GetStamina().ToString("0", CultureInfo.InvariantCulture) : "")
                + ", seated " + seated.ToString());
        }

        /// <summary>Ends the float's tally; a struggle means what it ended on.</summary>
        public static void Forget(FishingFloat ff)
        {
            if (ff == null || !Strains.TryGetValue(ff, out Line line))
            {
                return;
            }
            // A struggle still under way is reported with the line gone as its end.
            if (line.Struggling)
            {
                TellStruggle(ff, line, "the line is gone");
            }
            if (line.Fish != null)
            {
                Running.Remove(line.Fish);
            }
            Strains.Remove(ff);
        }

        /// <summary>Everything this tracks is per session.</summary>
        public static void Clear()
        {
            Strains.Clear();
            Running.Clear();
        }
    }
}
