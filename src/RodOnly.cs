using UnityEngine;

namespace Rodnarok
{
    /// <summary>
    /// A fish that is hit but may not be caught is turned away: it is hidden from
    /// what the hit found and spooked from where the hit came.
    /// </summary>
    internal static class RodOnly
    {
        private static GameObject _hidden;

        /// <summary>Fish turned away this run.</summary>
        [ForTest]
        public static int TurnedAwayForTest { get; private set; }

        public static void Hit(Projectile projectile, Collider collider)
        {
            // Each hit starts with nothing hidden, so a fish hidden by an earlier hit never leaks
            // into this one.
            _hidden = null;
            if (collider == null)
            {
                return;
            }
            GameObject hit = Projectile.FindHitObject(collider);
            Fish fish = hit != null ? hit.GetComponent<Fish>() : null;
            // A fish may be caught when it is tied to a float; any other fish is hidden and
            // spooked.
            if (fish == null || School.Catchable(!Schools.FloatOf(fish).IsNone(), false))
            {
                return;
            }
            _hidden = hit;
            TurnedAwayForTest++;
            Schools.Spook(fish, projectile != null ? projectile.transform.position : fish.transform.position);
        }

        public static GameObject Seen(GameObject found)
        {
            // Only the one fish this hit turned away is hidden; anything else passes through
            // unchanged.
            return found != null && found == _hidden ? null : found;
        }

        public static void Done()
        {
            _hidden = null;
        }
    }
}
