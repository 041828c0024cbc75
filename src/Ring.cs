namespace Rodnarok;

// What the ring says about the moment, one picture per moment: an arc closing while a
// fish bites, the fight while it struggles or rests, and the approach while the hook waits.
// The line's wound-ness is part of the Rest picture, not a state of its own.
internal readonly struct Ring
{
    /// <summary>
    /// Wound defaults to 1, fully wound, so a look that never passes it shows no unwound share.
    /// </summary>
    private Ring(RingLook look, float open, float? strain, float wound = 1f)
    { Look = look; Open = open; Strain = strain; Wound = wound; }

    public RingLook Look { get; }

    // The shape's one number: how much of the arc is left while it closes, how far the
    // hook is while it waits.
    public float Open { get; }

    // The tension under the line, 0 slack to 1 snapped, or absent where it is not shown.
    public float? Strain { get; }

    // The reel's wind still worth showing, 0 to 1.
    public float Wound { get; }

    /// <summary>
    /// No strain and nothing open. RingDraw has no case for this look and gives its default, which
    /// is not shown.
    /// </summary>
    public static Ring Hidden => new(RingLook.Hidden, 0f, null);

    // A bite, and the chance to strike it. Gone once the hook window is over.
    public static Ring ForBite(float sinceBite, float window) =>
        Bite.InHookWindow(sinceBite, window)
            ? new Ring(RingLook.Closing, window <= 0f ? 0f : 1f - sinceBite / window, null)
            : Hidden;

    public static Ring ForFight(bool struggling, float wound = 1f) => new(struggling ? RingLook.Struggle : RingLook.Rest, 1f, null, wound);
    /// <summary>
    /// The overloads differ only in whether a strain is known. Without one, RingDraw shows a full
    /// ring rather than a tension arc.
    /// </summary>
    public static Ring ForFight(bool struggling, float strain, float wound = 1f) => new(struggling ? RingLook.Struggle : RingLook.Rest, 1f, strain, wound);

    // The approach while the hook waits, by the distance still to go.
    public static Ring ForWaiting(float distance) => new(RingLook.Waiting, distance, null);
}
