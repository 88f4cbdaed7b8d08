using System;
using System.IO;
using UnityEngine;
using Xunit;

// The tests share the stand-ins' static scene.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeeThrough.Tests
{
    internal static class Fixture
    {
        /// <summary>The dither alpha in the renderer's property block; 1 without a block.</summary>
        public static float DitherAlpha(Renderer r)
        {
            if (!r.HasPropertyBlock()) return 1f;
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            return block.GetFloat("_DitherAlpha");
        }

        public static bool IsFaded(Renderer r) =>
            r.sharedMaterials[0].name.Contains("SeeThrough") || r.forceRenderingOff
            || r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;

        /// <summary>Swaps the object's box for a non-convex mesh collider of the same bounds.</summary>
        public static GameObject AsMesh(GameObject go)
        {
            UnityEngine.Object.Destroy(go.GetComponent<BoxCollider>());
            go.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = go.GetComponent<MeshRenderer>().localBounds };
            return go;
        }

        /// <summary>What the plugin logged while the action ran.</summary>
        public static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }
    }
}
