/*
 * Rewrites the body of GameCamera.RayTestPoint so that its static physics casts call CameraCasts
 * instead, which skips colliders the Fader reports as see-through. The transpiler walks the
 * instructions once, retargets each matching call, and passes every instruction through otherwise
 * unchanged.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SeeThrough
{
    /// <summary>
    /// GameCamera.RayTestPoint pulls the camera forward with its casts, so with a see-through object
    /// in between, the camera hugs the character even though the object itself fades away.
    /// The casts are swapped for versions ignoring objects the Fader marked as see-through.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.RayTestPoint), new[]
    {
        typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(float)
    }, new[]
    {
        ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out
    })]
    internal static class RayTestPointPatch
    {
        // Both overloads are matched by their exact parameter list, including the out RaycastHit.
        // The CameraCasts replacements take the same arguments in the same order, which keeps the
        // evaluation stack valid after the swap.
        private static readonly MethodInfo SphereCast = AccessTools.Method(
            typeof(Physics), nameof(Physics.SphereCast),
            new[] { typeof(Vector3), typeof(float), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });

        private static readonly MethodInfo Raycast = AccessTools.Method(
            typeof(Physics), nameof(Physics.Raycast),
            new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only plain call instructions are examined, since static methods such as these
                // casts are not invoked with callvirt.
                if (instruction.opcode == OpCodes.Call)
                {
                    var method = instruction.operand as MethodInfo;
                    if (method != null)
                    {
                        if (method == SphereCast)
                        {
                            instruction.operand = AccessTools.Method(typeof(CameraCasts), nameof(CameraCasts.SphereCast));
                            replaced++;
                        }
                        else if (method == Raycast)
                        {
                            instruction.operand = AccessTools.Method(typeof(CameraCasts), nameof(CameraCasts.Raycast));
                            replaced++;
                        }
                    }
                }

                yield return instruction;
            }

            // This check runs only after the last instruction has been yielded, once Harmony
            // finishes enumerating. Four is the number of casts this patch expects; any other
            // count just logs a warning and leaves unmatched casts as they were.
            if (replaced != 4)
            {
                Plugin.Log.LogWarning(
                    $"GameCamera.RayTestPoint: replaced {replaced} of 4 camera casts (game update?); " +
                    "the camera may still pull in for fading objects.");
            }
        }
    }
}
