using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SeeThrough
{
    /// <summary>
    /// Player.FindHoverObject takes the nearest hit of its ray, so a faded wall in front of the
    /// player still catches the hover and the interact key. Its RaycastAll is swapped for one that
    /// drops the hits on visibly faded objects in front of the player.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
    internal static class FindHoverObjectPatch
    {
        // The exact overload the game calls; other overloads are left alone.
        private static readonly MethodInfo RaycastAll = AccessTools.Method(
            typeof(Physics), nameof(Physics.RaycastAll),
            new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(int) });

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The replacement takes the same parameters and returns the same array, leaving
                // the stack as before.
                if (instruction.opcode == OpCodes.Call && instruction.operand as MethodInfo == RaycastAll)
                {
                    instruction.operand = AccessTools.Method(typeof(FindHoverObjectPatch), nameof(HoverHits));
                    replaced++;
                }

                yield return instruction;
            }

            if (replaced != 1)
            {
                Plugin.Log.LogWarning(
                    $"Player.FindHoverObject: replaced {replaced} of 1 hover casts (game update?); " +
                    "the hover may still stop at faded objects.");
            }
        }

        public static RaycastHit[] HoverHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            RaycastHit[] hits = Physics.RaycastAll(origin, direction, maxDistance, layerMask);
            Fader fader = Fader.Instance;
            if (fader == null || !fader.HoverFilterActive)
            {
                return hits;
            }

            return Array.FindAll(hits, hit => !fader.HiddenFromHover(hit));
        }
    }
}
