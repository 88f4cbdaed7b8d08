using System.Collections.Generic;
using UnityEngine;

namespace SeeThrough
{
    /// <summary>
    /// The material work of the Dither and Transparent styles: dither clones shared by every
    /// renderer, with each renderer's alpha in its property block, and transparent copies made per
    /// renderer.
    /// </summary>
    internal sealed class Materials
    {
        // Switched on in a dither clone; a shader that has it dithers by DitherAlpha.
        private const string Dither = "_Dither";
        private const string DitherAlpha = "_DitherAlpha";
        // Leaves keep their shape in a transparent copy through the original's alpha cut-out.
        private const string Cutoff = "_Cutoff";
        internal const string AlphaTemplate = "Legacy Shaders/Transparent/Diffuse";

        // Renderers copy a block in and out, so one serves every call.
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        /// <summary>Keyed by the original material's instance id.</summary>
        private readonly Dictionary<int, Material> _clones = new Dictionary<int, Material>();
        private Shader _alphaShader;
        private bool _searched;

        public bool CanDither(Material[] materials)
        {
            foreach (Material m in materials)
            {
                // An empty slot draws nothing, so it needs no dither.
                if (m != null && (m.shader == null || !m.HasProperty(Dither))) return false;
            }
            return true;
        }

        public bool HasAlphaTemplate()
        {
            // Looked up once, as the answer does not change while the game runs.
            if (!_searched)
            {
                _searched = true;
                _alphaShader = Shader.Find(AlphaTemplate);
            }
            return _alphaShader != null;
        }

        public Material[] DitherClones(Material[] materials)
        {
            var clones = new Material[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                Material m = materials[i];
                if (m == null) continue;
                if (!_clones.TryGetValue(m.GetInstanceID(), out Material clone) || clone == null)
                {
                    // A name of its own, which End recognises the clone by.
                    clone = new Material(m) { name = m.name + " (SeeThrough dither)" };
                    clone.SetFloat(Dither, 1f);
                    _clones[m.GetInstanceID()] = clone;
                }
                clones[i] = clone;
            }
            return clones;
        }

        public Material[] AlphaCopies(Material[] materials, bool vegetation, out Color[] baseColors)
        {
            var copies = new Material[materials.Length];
            baseColors = new Color[materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                Material m = materials[i];
                if (m == null) continue;
                var copy = new Material(_alphaShader)
                {
                    name = m.name + " (SeeThrough alpha)",
                    mainTexture = m.mainTexture,
                    color = m.color,
                };
                if (vegetation && m.HasProperty(Cutoff)) copy.SetFloat(Cutoff, m.GetFloat(Cutoff));
                baseColors[i] = m.color;
                copies[i] = copy;
            }
            return copies;
        }

        public static void ApplyDither(Fader.Faded f, float alpha)
        {
            // Read first, so a block the renderer already had keeps its other values.
            f.Renderer.GetPropertyBlock(Block);
            Block.SetFloat(DitherAlpha, alpha);
            f.Renderer.SetPropertyBlock(Block);
            f.TouchedBlock = true;
        }

        public static void ApplyAlpha(Fader.Faded f)
        {
            for (int i = 0; i < f.Copies.Length; i++)
            {
                if (f.Copies[i] == null) continue;
                Color c = f.BaseColors[i];
                c.a *= f.Alpha;
                f.Copies[i].color = c;
            }
            f.AppliedAlpha = f.Alpha;
        }

        /// <summary>Destroys a fade's transparent copies; shared dither clones stay until ClearClones.</summary>
        public void Release(Fader.Faded f)
        {
            if (f.Style != FadeMode.Transparent || f.Copies == null) return;
            foreach (Material copy in f.Copies)
            {
                if (copy != null) Object.Destroy(copy);
            }
        }

        public static void ClearBlock(Fader.Faded f)
        {
            if (!f.TouchedBlock) return;
            if (f.HadBlock)
            {
                // A block cannot drop a single value, so the renderer's own block keeps its values
                // with the dither at full opacity.
                f.Renderer.GetPropertyBlock(Block);
                Block.SetFloat(DitherAlpha, 1f);
                f.Renderer.SetPropertyBlock(Block);
            }
            else
            {
                f.Renderer.SetPropertyBlock(null);
            }
            f.TouchedBlock = false;
        }

        public void ClearClones()
        {
            foreach (Material clone in _clones.Values)
            {
                if (clone != null) Object.Destroy(clone);
            }
            _clones.Clear();
        }
    }
}
