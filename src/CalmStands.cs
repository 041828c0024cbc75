namespace Rodnarok;

using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

/// <summary>A serpent trophy set in a decorative stand can be switched on to calm the water around
/// the stand. The flag lives in the stand's own ZDO and is flipped by its owner through an RPC.</summary>
internal static class CalmStands
{
    /// <summary>
    /// The name is the same on every peer, so the RPC registered here and the one invoked match up.
    /// </summary>
    private const string SwitchCall = "Rodnarok_SwitchCalm";

    /// <summary>
    /// Hashed with the game's stable hash, so every peer reads and writes the same ZDO entry.
    /// </summary>
    private static readonly int SwitchKey = "rodnarok_calm".GetStableHashCode();
    private static readonly int TrophyHash = CalmStand.Trophy.GetStableHashCode();

    private static readonly AccessTools.FieldRef<ItemStand, ZNetView> View =
        AccessTools.FieldRefAccess<ItemStand, ZNetView>("m_nview");

    /// <summary>The stands that have woken, kept between checks so the world need not be searched.</summary>
    private static readonly List<ItemStand> Stands = new();

    private const float LookEvery = 0.5f;

    private static float _nextLook;

    /// <summary>The flag the switching sets, kept in the stand's own ZDO - for the tests.</summary>
    [ForTest]
    public static bool SwitchedOnForTest(ItemStand stand)
    {
        var view = View(stand);
        return view is not null && view.IsValid() && view.GetZDO().GetBool(SwitchKey);
    }

    /// <summary>The stand has woken: its switch call is registered and the stand is kept in the list.</summary>
    public static void Woke(ItemStand stand)
    {
        var view = View(stand);
        if (view == null || !view.IsValid())
        {
            return;
        }

        // Every peer registers the handler, but Switch acts only where the view is owned, so only
        // the owner changes the flag.
        view.Register(SwitchCall, _ => Switch(stand));
        Stands.Add(stand);
    }

    /// <summary>A player's hand on the stand: when the tap switches the calm and the player has access
    /// there, the switch is asked of the stand's owner and a message tells the new state.</summary>
    public static bool Interact(ItemStand stand, Humanoid user, bool hold, bool alt, ref bool result)
    {
        var view = View(stand);
        if (user is not Player || view == null || !view.IsValid())
        {
            return true;
        }

        // Only a tap that CalmStand.TapSwitches accepts is taken here; every other hand goes on to
        // the game's own handling.
        if (!CalmStand.TapSwitches(hold, alt, Holds(view), stand.m_canBeRemoved))
        {
            return true;
        }

        if (!PrivateArea.CheckAccess(stand.transform.position, 0, false, false))
        {
            return true;
        }

        // The new state is read before the RPC, because when another peer owns the stand the ZDO
        // change arrives later.
        var switched = !view.GetZDO().GetBool(SwitchKey);
        view.InvokeRPC(SwitchCall);
        user.Message(MessageHud.MessageType.Center, switched ? "The waters calm" : "The waters move again");
        result = true;
        // Returning false with result set skips the game's own interaction for this tap.
        return false;
    }

    /// <summary>The stand's hover text with the switch lines after its first line, for a serpent trophy
    /// the player has access to. Any other text is kept as it is.</summary>
    public static string Hover(ItemStand stand, string text)
    {
        var view = View(stand);
        if (string.IsNullOrEmpty(text) || view == null || !view.IsValid() || Player.m_localPlayer == null)
        {
            return text;
        }

        if (!stand.m_canBeRemoved || Holds(view) != CalmStand.Trophy)
        {
            return text;
        }

        if (!PrivateArea.CheckAccess(stand.transform.position, 0, false, false))
        {
            return text;
        }

        var key = string.Join("\n", CalmStand.HoverLines(view.GetZDO().GetBool(SwitchKey), ZInput.IsGamepadActive()));
        var localized = Localization.instance.Localize(key);
        var at = text.IndexOf('\n');
        // "Stand\n[E] Take" becomes "Stand\n" + lines + "\n[E] Take", because text[at..] keeps the
        // newline. Text with no newline gets the lines after one.
        return at < 0 ? text + "\n" + localized : text[..(at + 1)] + localized + text[at..];
    }

    /// <summary>The trophy taken back out: the owner clears the calm flag.</summary>
    public static void Taken(ItemStand stand)
    {
        var view = View(stand);
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        // Written only when set, so an already clear flag causes no ZDO change.
        if (view.GetZDO().GetBool(SwitchKey))
        {
            view.GetZDO().Set(SwitchKey, false);
        }
    }

    /// <summary>Every so often: the places of the stands that calm are handed to the water.</summary>
    public static void Tick()
    {
        // Stands are looked at no more than once every LookEvery (0.5 s) of game time.
        if (Time.time < _nextLook)
        {
            return;
        }

        _nextLook = Time.time + LookEvery;
        // Destroyed stands compare equal to null through Unity's operator and are dropped here.
        Stands.RemoveAll(s => s == null);
        var places = new List<Vector3>();
        foreach (var stand in Stands)
        {
            var view = View(stand);
            if (view == null || !view.IsValid())
            {
                continue;
            }

            if (CalmStand.Calms(Holds(view), view.GetZDO().GetBool(SwitchKey)))
            {
                places.Add(stand.transform.position);
            }
        }

        CalmWaters.CalmAround(places);
    }

    /// <summary>The stands' list and the timer forgotten at a world's end.</summary>
    public static void Forget()
    {
        Stands.Clear();
        // Zero makes the first Tick in the next world look at once.
        _nextLook = 0;
    }

    private static void Switch(ItemStand stand)
    {
        var view = View(stand);
        if (stand == null || view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        // The owner checks the trophy again, so a switch asked for after the item changed does
        // nothing.
        if (Holds(view) != CalmStand.Trophy)
        {
            return;
        }

        var zdo = view.GetZDO();
        zdo.Set(SwitchKey, !zdo.GetBool(SwitchKey));
    }

    /// <summary>What the stand holds, read by the item's hash: the trophy's name, "something" for any
    /// other item, or nothing at all.</summary>
    private static string Holds(ZNetView view)
    {
        // An item hash of 0 is read as an empty stand.
        return view.GetZDO().GetInt(ZDOVars.s_item) switch
        {
            0 => null,
            var hash when hash == TrophyHash => CalmStand.Trophy,
            _ => "something"
        };
    }
}
