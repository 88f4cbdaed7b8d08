/*
 * Builds one info log line about the game camera's post-processing state: the anti-aliasing method
 * (and whether AntiAliasingSwap replaced TAA), motion blur, depth of field, and SSAO with its
 * settings. Private members are reached by name through Harmony's Traverse. On turns a boolean
 * property into on, off or a question mark.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SeeThrough
{
    /// <summary>
    /// Reads the game's camera effects (CameraEffects.instance) for the debug log:
    /// anti-aliasing, motion blur, depth of field and SSAO.
    /// </summary>
    internal static class Diagnostics
    {
        /// <summary>Writes the anti-aliasing and post-processing enabled flags; false if there is no camera.</summary>
        public static bool LogPostEffects()
        {
            try
            {
                CameraEffects effects = CameraEffects.instance;
                // Without a camera effects instance the caller gets false and nothing is logged;
                // every other path returns true, even when reading fails.
                if (effects == null)
                {
                    return false;
                }

                // Members are looked up by name, so an exception while reading or formatting any
                // of them is caught below and logged as a message instead of being rethrown.
                var traverse = Traverse.Create(effects);
                Traverse profile = traverse.Field("m_postProcessing").Field("profile");
                Traverse antialiasing = profile.Field("antialiasing");
                Traverse motionBlur = profile.Field("motionBlur");
                Traverse ssao = traverse.Field("m_amplifyOcclusion");
                var ssaoBehaviour = ssao.GetValue() as Behaviour;
                var dofBehaviour = traverse.Field("m_dof").GetValue() as Behaviour;
                Plugin.Log.LogInfo(
                    $"Camera effects: antialiasing {On(antialiasing.Property("enabled"))} " +
                    $"({antialiasing.Property("settings").Field("method").GetValue()}" +
                    (AntiAliasingSwap.Swapped ? ", switched from Taa by SeeThrough" : "") + "), " +
                    $"motion blur {On(motionBlur.Property("enabled"))}, " +
                    $"depth of field {(dofBehaviour != null && dofBehaviour.enabled ? "on" : "off")}, " +
                    $"SSAO {(ssaoBehaviour != null && ssaoBehaviour.enabled ? "on" : "off")} " +
                    $"(downsample {ssao.Field("Downsample").GetValue()}, blur {ssao.Field("BlurEnabled").GetValue()}, " +
                    $"temporal filter {ssao.Field("FilterEnabled").GetValue()} " +
                    $"blending {ssao.Field("FilterBlending").GetValue()})");
            }
            catch (Exception e)
            {
                Plugin.Log.LogInfo($"Camera effects: could not read ({e.Message})");
            }

            return true;
        }

        private static string On(Traverse enabled)
        {
            // Anything that is not a boxed bool, including a null value, shows as a question mark.
            if (!(enabled.GetValue() is bool b))
            {
                return "?";
            }

            return b ? "on" : "off";
        }
    }
}
