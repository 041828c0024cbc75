/*
 * Plugin entry point that binds logging and settings, then, only when a graphics device exists,
 * applies every Harmony patch in the assembly, registers commands and hooks a pass after the
 * game's animation. Each frame Update ticks the fishing helpers while a world is loaded and clears
 * their tracked state when none is. When the animation hook cannot be placed, LateUpdate runs the
 * same pass instead. OnDestroy removes the hook and the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;

namespace Rodnarok
{

    [BepInPlugin(About.Guid, About.Name, About.Version)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;
        /// <summary>
        /// Whether the after-animation hook took; it decides both the LateUpdate fallback and
        /// whether OnDestroy unhooks.
        /// </summary>
        private bool _afterAnimation;

        [UsedImplicitly]
        private void Awake()
        {
            // Logging and settings are bound before the graphics check, so they exist even when
            // nothing is patched.
            Log.Source = Logger;
            Settings.Bind(Config);

            // Without graphics, as on a dedicated server, nothing is
            // patched.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            _harmony = new Harmony(About.Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Commands.Register();
            _afterAnimation = AfterAnimation.Hook(AfterTheGamesAnimation);

            if (!_afterAnimation)
            {
                Log.Warning(
                    "Unity's loop has no place after its animation; seated bodies and fishing "
                    + "motions are set in the late scripts instead, and a line or cape may flicker.");
            }
        }

        [UsedImplicitly]
        private void Update()
        {
            Schools.Tick();

            SeatedRodPose.Tick();

            // A missing or destroyed ZNetScene counts as false here, which clears all state tied
            // to the last world.
            if (!ZNetScene.instance)
            {
                CalmWaters.Forget();
                CalmStands.Forget();
                Lines.Clear();
                Heaves.Clear();
                StruggleTells.ForgetAll();

                // What is tracked lives in scripts the loading world destroys.
                SeatedRodPose.Forget();
                SeatedBodies.Forget();
                FloatWisps.Forget();
                ArrivalSigns.Forget();
            }
            else
            {
                CalmStands.Tick();
                CalmWaters.Tick();

                FloatWisps.Tick();
                StruggleTells.Tick();
                Heaves.Tick();

                ArrivalSigns.Tick();
            }

            SelfTestHost.Tick();
        }

        // The fallback pass, late in the frame, when there is no place
        // after the game's animation to hook into.
        [UsedImplicitly]
        private void LateUpdate()
        {
            if (!_afterAnimation)
            {
                AfterTheGamesAnimation();
            }
        }

        private static void AfterTheGamesAnimation()
        {
            SeatedBodies.Hold();
            SeatedRodPose.Turn();
        }

        [UsedImplicitly]
        private void OnDestroy()
        {
            if (_afterAnimation)
            {
                AfterAnimation.Unhook();
            }

            // The null check covers a run without graphics, where no Harmony instance was made.
            _harmony?.UnpatchSelf();
        }
    }
}
