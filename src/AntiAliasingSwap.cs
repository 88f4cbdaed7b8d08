using HarmonyLib;
using UnityEngine.PostProcessing;

namespace SeeThrough
{
    /// <summary>
    /// TAA stores its history in a render texture for smoothing noise over time, and the Dither
    /// style is noise, so TAA smears the dither from frame to frame instead of helping -
    /// disabling TAA fixed it: FXAA removes the jagged edges almost as well, without the smear.
    /// While the dither style is selected the anti-aliasing model is switched to FXAA,
    /// then restored when the style goes away or the profile changes.
    /// </summary>
    internal static class AntiAliasingSwap
    {
        private static readonly AccessTools.FieldRef<CameraEffects, PostProcessingBehaviour> PostProcessing =
            AccessTools.FieldRefAccess<CameraEffects, PostProcessingBehaviour>("m_postProcessing");

        /// <summary>
        /// The profile this class switched to FXAA, or null when nothing is swapped. Restore only
        /// ever touches this one profile.
        /// </summary>
        private static PostProcessingProfile _profile;
        private static bool _logged;

        public static bool Swapped => _profile != null;

        /// <summary>Makes the anti-aliasing FXAA while the dither style wants it, or restores it.</summary>
        public static void Update(bool want)
        {
            CameraEffects effects = CameraEffects.instance;
            // With no camera effects or no profile yet, nothing changes, and an earlier swap stays
            // in place until a profile shows up again.
            PostProcessingProfile profile = effects == null ? null : PostProcessing(effects)?.profile;
            if (profile == null)
            {
                return;
            }

            // A different profile now (the camera has changed): what was swapped belongs to the one before.
            if (_profile != null && _profile != profile)
            {
                // Swapped is false after this, so a wanted swap is then applied to the new profile
                // below.
                Restore();
            }

            if (want == Swapped)
            {
                return;
            }

            if (!want)
            {
                Restore();
                return;
            }

            AntialiasingModel aa = profile.antialiasing;
            AntialiasingModel.Settings settings = aa.settings;
            // _profile stays null when returning here, so this check runs again on every call
            // while the swap is wanted.
            if (settings.method != AntialiasingModel.Method.Taa)
            {
                return; // None or already FXAA - nothing to change or to restore
            }

            settings.method = AntialiasingModel.Method.Fxaa;
            aa.settings = settings;
            // Set only after the change, so Restore never turns a profile that started as FXAA
            // into TAA.
            _profile = profile;

            // Logged once per process, not at every swap.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogInfo("Antialiasing: TAA -> FXAA while the Dither style is used (TAA smears the dither).");
            }
        }

        public static void Restore()
        {
            if (_profile == null)
            {
                return;
            }

            AntialiasingModel aa = _profile.antialiasing;
            AntialiasingModel.Settings settings = aa.settings;
            // Undone only if the method is still FXAA; if it was set to something else since, that
            // choice is kept.
            if (settings.method == AntialiasingModel.Method.Fxaa)
            {
                settings.method = AntialiasingModel.Method.Taa;
                aa.settings = settings;
            }

            _profile = null;
        }
    }
}
