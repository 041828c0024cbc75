/*
 * Each HUD frame, Draw finds the float this client owns, picks a ring state for it (a hooked
 * fish's fight, a live nibble, or an approaching school) and applies the resulting RingDraw to
 * three images. The images are cloned from the bow reticle on the first Draw call and kept in
 * static fields, along with the reticle's position, for every later frame. All three are hidden
 * when the draw says not shown or the bow is being drawn.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Rodnarok
{
    /// <summary>
    /// The reel ring: filled radial images cloned from the bow reticle and placed beside it, shown
    /// while fishing and hidden while the bow is drawn.
    /// </summary>
    internal static class CrosshairRing
    {
        /// <summary>The outline width of each ring image.</summary>
        private const float Thickness = 1.5f;

        /// <summary>
        /// Reads the float's private nibble time and nibbler fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<FishingFloat, float> NibbleTime =
            AccessTools.FieldRefAccess<FishingFloat, float>("m_nibbleTime");
        private static readonly AccessTools.FieldRef<FishingFloat, Fish> Nibbler =
            AccessTools.FieldRefAccess<FishingFloat, Fish>("m_nibbler");

        private static Image _ring;
        private static Outline _thickness;

        /// <summary>The pressure band, in the ring's silhouette.</summary>
        private static Image _track;
        private static Outline _trackThickness;

        /// <summary>The band's floor, in the ring's silhouette.</summary>
        private static Image _under;
        private static Outline _underThickness;

        /// <summary>
        /// The bow reticle's anchored position, captured once when the clones are made; every image
        /// is placed here plus the frame's shake.
        /// </summary>
        private static Vector2 _at;

        /// <summary>The ring, once built.</summary>
        [ForTest] public static Image ImageForTest => _ring;

        [ForTest] public static Image TrackForTest => _track;

        [ForTest] public static Image UnderForTest => _under;

        /// <summary>The sideways shake the ring had this frame.</summary>
        [ForTest] public static float ShakeForTest { get; private set; }

        /// <summary>The wound share last read for a hooked fish.</summary>
        [ForTest] public static float WoundForTest { get; private set; } = 1f;

        public static void Draw(Hud hud, float bowDrawPercentage)
        {
            if (hud == null || hud.m_crosshairBow == null)
            {
                return;
            }

            // RingOf must run first: it builds _track and _under together with the ring, and the
            // lines below use all three.
            Image ring = RingOf(hud);
            RingDraw draw = RingDraw.For(RingFor(OwnFloat()));
            // Any bow draw above zero hides all three images. The activeSelf checks skip SetActive
            // when the state would not change.
            if (!draw.Shown || bowDrawPercentage > 0f)
            {
                if (ring.gameObject.activeSelf)
                {
                    ring.gameObject.SetActive(false);
                }

                if (_track.gameObject.activeSelf)
                {
                    _track.gameObject.SetActive(false);
                }

                if (_under.gameObject.activeSelf)
                {
                    _under.gameObject.SetActive(false);
                }

                return;
            }

            // The shake comes from the time since Heaves.RefusedAt and moves the images sideways
            // only.
            ShakeForTest = Heave.Shake(Time.time - Heaves.RefusedAt);
            Vector2 anchor = _at + new Vector2(ShakeForTest, 0f);

            if (!ring.gameObject.activeSelf)
            {
                ring.gameObject.SetActive(true);
            }

            Vector3 scale = new Vector3(draw.Scale, draw.Scale, draw.Scale);
            ring.transform.localScale = scale;
            ((RectTransform)ring.transform).anchoredPosition = anchor;
            ring.fillClockwise = !draw.ArcCounter;
            ring.fillAmount = draw.Fill;
            ring.color = new Color(draw.R, draw.G, draw.B, draw.A);
            if (_thickness != null)
            {
                _thickness.effectColor = ring.color;
            }

            // The track and the under band share the ring's colour but use their own alpha and
            // fill. The under band always fills clockwise.
            Part(_track, _trackThickness, draw.TrackA, draw.TrackFill, draw.TrackClockwise, draw, scale, anchor);
            Part(_under, _underThickness, draw.UnderA, draw.UnderFill, true, draw, scale, anchor);
        }

        /// <summary>One silhouette's share of the frame — the same as the ring's draw above.</summary>
        private static void Part(
            Image image, Outline thickness,
            float alpha, float fill, bool clockwise,
            RingDraw draw, Vector3 scale, Vector2 at)
        {
            // A part with zero alpha or zero fill is switched off rather than drawn empty.
            bool shown = alpha > 0f && fill > 0f;
            if (image.gameObject.activeSelf != shown)
            {
                image.gameObject.SetActive(shown);
            }

            if (!shown)
            {
                return;
            }

            image.transform.localScale = scale;
            ((RectTransform)image.transform).anchoredPosition = at;
            image.fillClockwise = clockwise;
            image.fillAmount = fill;
            image.color = new Color(draw.R, draw.G, draw.B, alpha);
            if (thickness != null)
            {
                thickness.effectColor = image.color;
            }
        }

        private static Image RingOf(Hud hud)
        {
            if (_ring != null)
            {
                return _ring;
            }

            // Each clone is appended as the last sibling, and later siblings draw on top, so the
            // ring sits over the track and the track over the under band.
            Image bow = hud.m_crosshairBow;
            _at = ((RectTransform)bow.transform).anchoredPosition;

            _under = Make(bow, "RodnarokRingUnder", out _underThickness);
            _track = Make(bow, "RodnarokRingTrack", out _trackThickness);
            _ring = Make(bow, "RodnarokRing", out _thickness);
            return _ring;
        }

        private static Image Make(
            Image bow, string name, out Outline thickness)
        {
            // The clone starts inactive; only Draw switches it on.
            GameObject clone = UnityEngine.Object.Instantiate(
                bow.gameObject, bow.transform.parent);
            clone.name = name;
            clone.SetActive(false);

            Image image = clone.GetComponent<Image>();
            // A Radial360 fill from the top draws an arc, so a fill of 0.25 covers a quarter turn
            // starting at the top.
            image.type = Image.Type.Filled;
            image.fillMethod = Image.FillMethod.Radial360;
            image.fillOrigin = (int)Image.Origin360.Top;
            image.fillClockwise = true;
            image.fillAmount = 1f;

            // Our own component, so the bow's own reticle stays unshadowed.
            thickness = clone.AddComponent<Outline>();
            // useGraphicAlpha fades the outline along with the image's own alpha.
            thickness.effectDistance = new Vector2(Thickness, Thickness);
            thickness.useGraphicAlpha = true;
            return image;
        }

        private static Ring RingFor(FishingFloat ff)
        {
            // With no owned float the ring is hidden.
            if (ff == null)
            {
                return Ring.Hidden;
            }

            Fish fish = ff.GetCatch();
            if (fish != null)
            {
                // With tension on, the fight ring also takes the line's strain as well as the
                // wound share.
                float wound = Heave.Wound(Heaves.HeaveSlackOf(fish));
                WoundForTest = wound;
                return PlayRules.Now.Tension
                    ? Ring.ForFight(fish.IsEscaping(), Lines.StrainOf(ff), wound)
                    : Ring.ForFight(fish.IsEscaping(), wound);
            }

            // A nibble ring is used only if it is not hidden; otherwise control falls through to
            // the school's approach ring.
            if (Nibbler(ff) != null)
            {
                Ring nibble = Ring.ForBite(Time.time - NibbleTime(ff), PlayRules.Now.HookWindow);
                if (nibble.Look != RingLook.Hidden)
                {
                    return nibble;
                }
            }

            return Schools.ApproachRing(ff);
        }

        /// <summary>The fishing float this client owns, if any.</summary>
        internal static FishingFloat OwnFloat()
        {
            // Returns the first float whose ZNetView is valid and owned by this client, or null
            // when there is none.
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
