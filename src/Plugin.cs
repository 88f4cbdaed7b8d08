/*
 * Loads as a BepInEx plugin and drives the fading from the engine's frame messages. Awake fills
 * the static settings entries that the rest of the plugin reads, creates the one Fader and applies
 * the Harmony patches. It must therefore run before any Update, which would otherwise find _fader
 * null. Each frame the Fader gets Update, then the anti-aliasing swap is told whether dither
 * fading is on, and later the Fader gets LateUpdate. OnDestroy hands both back their Restore calls
 * and removes the patches.
 */
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SeeThrough
{
    /// <summary>
    /// The BepInEx entry point: binds the settings, creates the Fader, patches the game and runs the
    /// Fader and the anti-aliasing swap every frame.
    /// </summary>
    [BepInPlugin(Guid, "SeeThrough", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony id, so UnpatchAll in OnDestroy
        /// removes exactly the patches made under it.
        /// </summary>
        internal const string Guid = "SeeThrough";

        internal static ManualLogSource Log;

        /// <summary>
        /// Every entry here stays null until Awake binds it, so reading Value earlier throws; other
        /// classes read the settings through these static fields.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<FadeMode> Style;
        internal static ConfigEntry<Kinds> FadeKinds;
        internal static ConfigEntry<bool> WhileBuilding;
        internal static ConfigEntry<float> Opacity;
        internal static ConfigEntry<float> NearOpacity;
        internal static ConfigEntry<float> NearDistance;
        internal static ConfigEntry<float> FarDistance;
        internal static ConfigEntry<float> SwapOpacity;
        internal static ConfigEntry<float> FadeTime;
        internal static ConfigEntry<bool> FadeShadows;
        internal static ConfigEntry<float> ScanInterval;
        internal static ConfigEntry<float> ViewRadius;
        internal static ConfigEntry<float> CanopyReach;
        internal static ConfigEntry<float> PlayerClearance;
        internal static ConfigEntry<float> MinCameraDistance;
        internal static ConfigEntry<float> MaxCameraDistance;
        internal static ConfigEntry<bool> ClearCrosshair;
        internal static ConfigEntry<bool> HideWhenInside;
        internal static ConfigEntry<float> HideDistance;
        internal static ConfigEntry<bool> CameraPassThrough;

        private Fader _fader;
        private Harmony _harmony;
        /// <summary>
        /// Starts at 0 and drops by one per Bind, so the first setting bound gets order 0, the
        /// second -1, and so on.
        /// </summary>
        private int _order;

        private void Awake()
        {
            Log = Logger;

            Enabled = Bind("General", "Enabled", true, "Fade what stands between the camera and the player.");
            // With this default and Enabled true, Update passes true to AntiAliasingSwap from the
            // first frame.
            Style = Bind("General", "Style", FadeMode.Dither,
                         "Dither: screen-door dithering. Transparent: see-through copies of the materials. " +
                         "Hide: switched off. Materials that cannot take a style fall back to the next one.");
            FadeKinds = Bind("General", "FadeKinds", Kinds.Pieces | Kinds.Trees | Kinds.Bushes | Kinds.Rocks | Kinds.Other,
                             "The kinds of object that fade, and that the camera passes through.");
            WhileBuilding = Bind("General", "WhileBuilding", true, "Keep fading while a piece is being placed.");

            // One range object serves every 0 to 1 setting; a value outside it is clamped into the
            // range.
            var unit = new AcceptableValueRange<float>(0f, 1f);
            Opacity = Bind("Fade", "Opacity", 0.25f, "Opacity of an object well away from the camera and the player.", unit);
            NearOpacity = Bind("Fade", "NearOpacity", 0.6f,
                               "Opacity of an object right at the camera or the player, where a fade is less needed.", unit);
            NearDistance = Bind("Fade", "NearDistance", 0.5f,
                                "Up to this distance (m) from the camera or the player an object keeps NearOpacity.",
                                new AcceptableValueRange<float>(0f, 10f));
            FarDistance = Bind("Fade", "FarDistance", 2f, "From this distance (m) on an object fades to Opacity.",
                               new AcceptableValueRange<float>(0f, 20f));
            SwapOpacity = Bind("Fade", "SwapOpacity", 0.9f,
                               "Transparent style: the opacity at which the see-through copies are swapped in and out.", unit);
            FadeTime = Bind("Fade", "FadeTime", 0.5f, "Seconds a fade takes; 0 is instant.",
                            new AcceptableValueRange<float>(0f, 5f));
            FadeShadows = Bind("Fade", "FadeShadows", false,
                               "A hidden object loses its shadow too; otherwise the shadow stays.");

            ScanInterval = Bind("Detection", "ScanInterval", 0.1f, "Seconds between searches along the view.",
                                new AcceptableValueRange<float>(0.02f, 1f));
            ViewRadius = Bind("Detection", "ViewRadius", 0.25f, "Radius (m) of the cast from the camera to the player.",
                              new AcceptableValueRange<float>(0f, 2f));
            CanopyReach = Bind("Detection", "CanopyReach", 1f,
                               "Trees and bushes this close (m) to the view line are checked too; 0 turns it off.",
                               new AcceptableValueRange<float>(0f, 5f));
            PlayerClearance = Bind("Detection", "PlayerClearance", 0.5f,
                                   "The view line stops this far (m) short of the player, so what the player touches stays.",
                                   new AcceptableValueRange<float>(0f, 3f));
            MinCameraDistance = Bind("Detection", "MinCameraDistance", 1f,
                                     "Nothing fades with the camera closer (m) to the player, as in first person.",
                                     new AcceptableValueRange<float>(0f, 10f));
            MaxCameraDistance = Bind("Detection", "MaxCameraDistance", 30f,
                                     "Nothing fades with the camera farther (m) from the player.",
                                     new AcceptableValueRange<float>(1f, 100f));
            ClearCrosshair = Bind("Detection", "ClearCrosshair", true,
                                  "Also fade what the crosshair line crosses short of the player, except what can be used.");

            HideWhenInside = Bind("Close range", "HideWhenInside", true,
                                  "Quickly fade what surrounds the camera, or the object the camera is inside.");
            HideDistance = Bind("Close range", "HideDistance", 1f, "How close (m) to the camera counts as surrounding it.",
                                new AcceptableValueRange<float>(0.25f, 5f));

            CameraPassThrough = Bind("Camera", "CameraPassThrough", true,
                                     "The camera is not pulled in by objects of a faded kind.");

            // The Fader exists before any patch is applied. PatchAll with no arguments applies
            // every Harmony patch class in this assembly.
            _fader = new Fader();
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
        }

        private void Update()
        {
            _fader.Update();
            // The swap gets true only while Enabled is on and Style is Dither, and false
            // otherwise, every frame, so a change to either setting reaches it on the next Update.
            AntiAliasingSwap.Update(Enabled.Value && Style.Value == FadeMode.Dither);
        }

        private void LateUpdate()
        {
            // Unity runs every LateUpdate after all Updates of the frame, so this step of the
            // Fader follows every behaviour's Update for that frame.
            _fader.LateUpdate();
        }

        private void OnDestroy()
        {
            // RestoreAll and Restore run while the patches are still in place. UnpatchAll given
            // this Harmony id removes only the patches made under it and leaves other plugins'
            // patches on the same methods.
            _fader.RestoreAll();
            AntiAliasingSwap.Restore();
            _harmony.UnpatchAll(_harmony.Id);
        }

        /// <summary>A build camera takes the view over by switching the game camera component off.</summary>
        internal static bool BuildCameraActive()
        {
            // Gives false when no game camera exists, so it holds only while the instance is there
            // but switched off.
            return GameCamera.instance != null && !GameCamera.instance.enabled;
        }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
                                       AcceptableValueBase range = null)
        {
            // The Configuration Manager reads these tags. DispName puts a space at each step from
            // lowercase to uppercase, so MinCameraDistance shows as "Min Camera Distance".
            var tags = new ConfigurationManagerAttributes
            {
                Category = section,
                DispName = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " "),
                // The Configuration Manager lists higher orders first: this keeps the order bound here.
                Order = _order--,
            };
            // With no range, the description carries null and the setting is never clamped.
            return Config.Bind(section, key, value, new ConfigDescription(description, range, tags));
        }
    }
}
