using System;
using System.Collections.Generic;
using System.Linq;

namespace Rodnarok;

// A sign's position over time, smoothed rather than taken whole: a school's fish sit a
// fish-length apart, so their centre can jump while none of them moved much. The centre
// is followed rather than set, so its heading and speed are the school's.
internal sealed class SignPath
{
    // How quickly the position follows its target, settled and going.
    public const float SchoolFollow = 0.9f;
    public const float GoingFollow = 0.25f;

    // How long the trail's points live, and how far apart they are laid.
    public const float WakeSeconds = 1.6f;
    public const float TrailStep = 0.05f;

    // How often a frame is worth showing while quiet and while going.
    public const float QuietEvery = 2f;
    public const float GoingEvery = 0.9f;

    // How quickly the sign fades in or out.
    public const float FadeSeconds = 0.5f;

    // Below this speed the heading is kept as it was.
    public const float Still = 0.05f;

    // The speed at which the wake is full.
    public const float FullWake = 1.2f;

    /// <summary>
    /// Newest first, so the oldest points sit at the end.
    /// </summary>
    private readonly List<(Spot At, float Age)> _trail = new();
    /// <summary>
    /// The first step jumps straight to the target, so the sign never glides in from the origin.
    /// </summary>
    private bool _started;
    private float _sinceTrail;

    public Spot At { get; private set; }

    // Which way across the water the smoothed position is travelling. At the start, and
    // when holding still, it stays where it was.
    public float HeadX { get; private set; } = 1f;

    public float HeadZ { get; private set; }

    public float Speed { get; private set; }

    // Whether the school is settled close by the float.
    public bool Quiet { get; private set; }

    // Which of the two speeds this update is following.
    public bool Going { get; private set; }

    // How much of the sign is shown, eased rather than switched.
    public float Showing { get; private set; } = 1f;

    // The smoothed positions it has passed through, newest first, with their ages.
    public IReadOnlyList<(Spot At, float Age)> Trail => _trail;

    // The centre of a school's fish rather than one of them.
    public static Spot Centre(IEnumerable<Spot> fish)
    {
        float x = 0, y = 0, z = 0;
        var n = 0;
        foreach (var f in fish) { x += f.X; y += f.Y; z += f.Z; n++; }
        // No fish gives the origin rather than a division by zero.
        return n == 0 ? default : new Spot(x / n, y / n, z / n);
    }

    // How far to the side the wake spreads, by its age.
    public static float WakeSide(float age) => 0.2f + 0.6f * Math.Max(0f, age);

    // How much of a wake the speed makes, full at FullWake.
    public static float Moving(float speed) => Clamp01(speed / FullWake);

    /// <summary>
    /// target is this frame's raw centre, going picks the faster follow, and floatAt decides Quiet.
    /// </summary>
    public void Step(Spot target, bool going, Spot floatAt, float seconds)
    {
        // A frame of zero or less changes nothing, which also keeps Speed from dividing by it.
        if (seconds <= 0f) return;
        Going = going;
        if (!_started)
        {
            _started = true;
            At = target;
        }
        else
        {
            var tau = going ? GoingFollow : SchoolFollow;
            // Independent of frame rate: a 0.1 s frame covers about 10.5% of the gap when settled
            // and about 33% when going.
            var eased = 1f - (float)Math.Exp(-seconds / tau);
            var before = At;
            At = new Spot(
                before.X + (target.X - before.X) * eased,
                before.Y + (target.Y - before.Y) * eased,
                before.Z + (target.Z - before.Z) * eased);
            var vx = At.X - before.X;
            var vz = At.Z - before.Z;
            var len = (float)Math.Sqrt(vx * vx + vz * vz);
            Speed = len / seconds;
            // Below Still the heading is kept, which also keeps it from being divided by a length
            // near zero.
            if (Speed >= Still) { HeadX = vx / len; HeadZ = vz / len; }
        }
        // Measured across the water only, so depth never stops a school counting as close.
        Quiet = !going && At.Across(floatAt) <= 4f;

        // Fade toward hidden while quiet, shown otherwise.
        var toAppear = 1f - (float)Math.Exp(-seconds / FadeSeconds);
        // The same ease as the position, with FadeSeconds as its time constant.
        Showing += ((Quiet ? 0f : 1f) - Showing) * toAppear;

        // Age the trail, drop what is past WakeSeconds, and lay a new point every TrailStep.
        for (var i = _trail.Count - 1; i >= 0; i--)
        {
            var age = _trail[i].Age + seconds;
            // Walked from the end, so RemoveAt does not shift the points still to be visited.
            if (age > WakeSeconds) _trail.RemoveAt(i);
            else _trail[i] = (_trail[i].At, age);
        }
        _sinceTrail += seconds;
        // An empty trail gets a point at once, so the trail is never empty after a step that ran.
        if (_trail.Count == 0 || _sinceTrail >= TrailStep)
        {
            // Put at the front to keep the trail newest first.
            _trail.Insert(0, (At, 0f));
            _sinceTrail = 0f;
        }
    }

    // How often a frame is worth showing: fixed while going or quiet, otherwise by how
    // close the thing it belongs to is.
    public float Every(float nearness) => Going ? GoingEvery : (Quiet ? QuietEvery : ArrivalSign.Every(nearness));

    // Where the sign itself is drawn: at the float while quiet, otherwise where the school is.
    public Spot ShowAt(Spot floatAt) => Quiet ? floatAt : At;

    private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
}
