using System;

namespace Rodnarok
{
    /// <summary>
    /// How the seated overlay's throwing, reeling and holding sources share out
    /// across frames. Together they total 1.
    /// </summary>
    internal sealed class SeatedBlend
    {
        /// <summary>
        /// Seconds for a full crossfade between the overlay and its sources.
        /// </summary>
        public const float CrossSeconds = 0.25f;
        public const float FadeSeconds = 0.25f;

        /// <summary>How far into the Throw clip a draw goes;
        /// see <see cref="ThrowShare"/>.</summary>
        public const float WindUp = 0.3f;

        public float Overlay { get; private set; }
        public float Throw { get; private set; }
        public float Reel { get; private set; }
        public float Hold { get; private set; }

        /// <summary>The share of the Throw clip already played.</summary>
        public float ThrowShare { get; private set; }

        /// <summary>The pose shown last step.</summary>
        public SeatedPose Showing { get; private set; }

        /// <param name="throwLength">Seconds of the Throw clip.</param>
        public void Step(SeatedPose pose, float seconds, float throwLength)
        {
            // The overlay fades in and out; a None pose leaves the source shares and Showing as
            // they were.
            Overlay = Toward(Overlay, pose == SeatedPose.None ? 0f : 1f, seconds / CrossSeconds);
            if (pose == SeatedPose.None) return;

            // A fresh draw rewinds the throw clip.
            if (pose == SeatedPose.Draw && Showing != SeatedPose.Draw) ThrowShare = 0f;
            // A throw following a draw or a throw carries on from where it was.
            if (pose == SeatedPose.Throw && Showing != SeatedPose.Draw && Showing != SeatedPose.Throw) ThrowShare = 0f;
            var advance = throwLength > 0 ? seconds / throwLength : 1f;
            // A draw stops at WindUp but never pulls an already further share back.
            if (pose == SeatedPose.Draw) ThrowShare = Math.Max(ThrowShare, Math.Min(ThrowShare + advance, WindUp));
            if (pose == SeatedPose.Throw) ThrowShare = Math.Min(ThrowShare + advance, 1f);

            var throwing = pose == SeatedPose.Draw || pose == SeatedPose.Throw ? 1f : 0f;
            var reeling = pose == SeatedPose.Reel ? 1f : 0f;
            var holding = pose == SeatedPose.Hold ? 1f : 0f;
            // From all zero the shares start at the pose directly, avoiding a divide by zero.
            if (Throw + Reel + Hold <= 0f)
            {
                Throw = throwing;
                Reel = reeling;
                Hold = holding;
            }
            else
            {
                var step = seconds / CrossSeconds;
                Throw = Toward(Throw, throwing, step);
                Reel = Toward(Reel, reeling, step);
                Hold = Toward(Hold, holding, step);
                // After the moves the shares are renormalised so they total 1.
                var total = Throw + Reel + Hold;
                Throw /= total;
                Reel /= total;
                Hold /= total;
            }

            Showing = pose;
        }

        private static float Toward(float from, float to, float step)
            => from < to ? Math.Min(from + step, to) : Math.Max(from - step, to);
    }
}
