/*
 * Draws a radial ring over the crosshair to show the state of the local player's float. Each Draw
 * finds the owned float, turns its catch or its nibbler into a Ring, and applies the resulting
 * RingDraw's scale, fill and colour to two images. Both images are copies of the bow crosshair,
 * made on first use and kept in static fields afterwards, so Draw has to go through RingOf before
 * it touches the track. The ring is hidden while the bow is being drawn.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Rodnarok
{
    // The ring drawn over the crosshair for the local player's float.
    internal static class CrosshairRing
    {
        /// <summary>
        /// These are null until the first Draw that gets past the crosshair check. From then on the
        /// same four objects are reused, and each outline is tinted to match its image.
        /// </summary>
        private static Image _ring;
        private static Outline _thickness;
        private static Image _track;
        private static Outline _trackThickness;

        private const float Thickness = 1.5f;

        [ForTest]
        public static Image ImageForTest => _ring;

        [ForTest]
        public static Image TrackForTest => _track;

        public static void Draw(Hud hud, float bowDrawPercentage)
        {
            if (hud == null || hud.m_crosshairBow == null)
            {
                return;
            }

            // RingOf runs first because it is what creates _track, which the hiding branch below
            // also reads.
            Image ring = RingOf(hud);
            RingDraw front = RingDraw.For(RingFor(OwnFloat()));

            // A drawn bow, meaning any percentage above zero, takes the crosshair, so both images
            // are hidden. SetActive is only called when the state differs.
            if (!front.Shown || bowDrawPercentage > 0f)
            {
                if (ring.gameObject.activeSelf)
                {
                    ring.gameObject.SetActive(false);
                }
                if (_track.gameObject.activeSelf)
                {
                    _track.gameObject.SetActive(false);
                }
                return;
            }

            if (!ring.gameObject.activeSelf)
            {
                ring.gameObject.SetActive(true);
            }

            // One uniform scale serves both the ring and the track, so the track always lines up
            // with the ring.
            Vector3 size = new Vector3(front.Scale, front.Scale, front.Scale);

            ring.transform.localScale = size;
            // Unity clamps fillAmount to the range 0 to 1. With the radial fill set up in Make, a
            // fill of 0.5 draws the half circle running clockwise from the top.
            ring.fillAmount = front.Fill;
            ring.color = new Color(front.R, front.G, front.B, front.A);
            if (_thickness != null)
            {
                _thickness.effectColor = ring.color;
            }

            // The track behind the ring, hidden when it has no opacity.
            bool track = front.TrackA > 0f;
            if (_track.gameObject.activeSelf != track)
            {
                _track.gameObject.SetActive(track);
            }
            if (!track)
            {
                return;
            }

            _track.transform.localScale = size;
            _track.color = new Color(front.R, front.G, front.B, front.TrackA);
            if (_trackThickness != null)
            {
                _trackThickness.effectColor = _track.color;
            }
        }

        private static Image RingOf(Hud hud)
        {
            if (_ring != null)
            {
                return _ring;
            }

            // Copies of the bow's crosshair, so the ring sits where the bow's does.
            Image bow = hud.m_crosshairBow;

            // The track is instantiated first, so as an earlier sibling under the same parent it
            // renders beneath the ring.
            _track = Make(bow, "RodnarokRingTrack", out _trackThickness);

            _ring = Make(bow, "RodnarokRing", out _thickness);
            return _ring;
        }

        private static Image Make(Image bow, string name, out Outline thickness)
        {
            // The copy is created inactive, so nothing shows until Draw turns it on.
            GameObject made = Object.Instantiate(bow.gameObject, bow.transform.parent);
            made.name = name;
            made.SetActive(false);

            Image image = made.GetComponent<Image>();
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = true;
            image.fillAmount = 1f;

            thickness = made.AddComponent<Outline>();
            thickness.effectDistance = new Vector2(Thickness, Thickness);
            // With useGraphicAlpha, the outline's alpha is multiplied by the image's alpha, so the
            // outline fades along with it.
            thickness.useGraphicAlpha = true;
            return image;
        }

        // Read off the float itself: its catch while a fish is on, its nibbler before that.
        private static Ring RingFor(FishingFloat ff)
        {
            if (ff == null)
            {
                return Ring.Hidden;
            }

            // A hooked fish takes precedence over a nibble: once GetCatch returns a fish, the
            // nibble timer is not consulted.
            Fish caught = ff.GetCatch();
            if (caught != null)
            {
                // The line's strain only counts with tension on.
                return PlayRules.Now.Tension
                    ? Ring.ForFight(caught.IsEscaping(), Lines.StrainOf(ff))
                    : Ring.ForFight(caught.IsEscaping());
            }

            if (Nibbler(ff) == null)
            {
                return Ring.Hidden;
            }

            // This passes the seconds elapsed since the nibble, together with the hook window. For
            // example, a nibble 0.3 s ago with a 1 s window passes 0.3 and 1.
            return Ring.ForBite(Time.time - NibbleTime(ff), PlayRules.Now.HookWindow);
        }

        private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");

        // This player's float: the first one whose ZNetView this client owns.
        internal static FishingFloat OwnFloat()
        {
            // Null entries are skipped, so a destroyed float in the list does not end the search.
            // If several floats are owned, the list order decides which one is returned.
            foreach (FishingFloat ff in FishingFloat.GetAllInstances())
            {
                if (ff == null)
                {
                    continue;
                }
                ZNetView view = ff.GetComponent<ZNetView>();
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    return ff;
                }
            }

            return null;
        }
    }
}
