/*
 * Tests of the rules the fading jobs rest on: how opacity runs along the camera-to-player line,
 * which plants are skipped, how close meshes are measured, the fallbacks between styles, the
 * FadeKinds switch, and what the end of a fade leaves untouched. Each test builds a fresh scene,
 * changes one thing and advances the host's clock before reading materials or property blocks.
 */
using Example;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static SeeThrough.Tests.Fixture;
using Object = UnityEngine.Object;

namespace SeeThrough.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Builds a scene with HideWhenInside off, moves the wall to the given z on the line, and
        /// returns its dither alpha after one second.
        /// </summary>
        private static float WallAlphaAt(float z)
        {
            Scene scene = Scene.Build();
            Plugin.HideWhenInside.Value = false;
            scene.Wall.transform.position = new Vector3(0f, 0f, z);
            Host.Run(1f);
            return DitherAlpha(scene.Wall.GetComponent<MeshRenderer>());
        }

        [Fact]
        public void Opacity_IsNearOpacityAtEitherEnd_AndBetweenOnTheWay()
        {
            // Near either end of the line (-4.6 by the camera, -0.7 by the player) alpha settles
            // at 0.6. Midway, at -3.4, it drops to between 0.3 and 0.55.
            Assert.Equal(0.6f, WallAlphaAt(-4.6f), 3);
            Assert.Equal(0.6f, WallAlphaAt(-0.7f), 3);
            float between = WallAlphaAt(-3.4f);
            Assert.InRange(between, 0.3f, 0.55f);
        }

        [Fact]
        public void Plants_BeyondThePlayerAreLeftAlone_OnTheGroundOrAlongASteepView()
        {
            Scene scene = Scene.Build();
            // An oak with a TreeBase, centred 0.6 beyond the player, is not faded.
            GameObject oak = Scene.Solid("oak", new Vector3(0f, 0f, 0.6f), new Vector3(3f, 3f, 3f), "static_solid",
                                         Shader.Find("Custom/Vegetation"));
            oak.AddComponent<TreeBase>();
            Host.Run(1f);
            Assert.False(IsFaded(oak.GetComponent<MeshRenderer>()));

            scene = Scene.Build();
            scene.Wall.SetActive(false);
            // The camera is raised to 6 and looks down at the player. The bush below the player is
            // left alone, while the one above, between camera and player, fades.
            scene.Camera.transform.position = new Vector3(0f, 6f, -1.5f);
            scene.Aim(Vector3.zero);
            Shader vegetation = Shader.Find("Custom/Vegetation");
            GameObject below = Scene.Solid("bush", new Vector3(0f, -1f, 1f), new Vector3(3f, 3f, 3f), "Default", vegetation);
            GameObject above = Scene.Solid("bush", new Vector3(0f, 3f, -0.75f), Vector3.one, "Default", vegetation);
            Host.Run(1f);
            Assert.False(IsFaded(below.GetComponent<MeshRenderer>()));
            Assert.True(IsFaded(above.GetComponent<MeshRenderer>()));
        }

        [Fact]
        public void CloseRange_MeshesAreMeasuredByTheProbe_AndFloorsOnlyWhenMuchCloser()
        {
            Scene scene = Scene.Build();
            scene.Wall.SetActive(false);
            var shader = Shader.Find("Custom/Piece");
            // Beside the camera and just below it, 0.6 m away each.
            GameObject beam = AsMesh(Scene.Solid("beam", new Vector3(1.1f, 1.5f, -5f), Vector3.one, "piece", shader));
            GameObject floor = AsMesh(Scene.Solid("floor", new Vector3(0f, 0.4f, -5f), Vector3.one, "piece", shader));
            // The beam ends near half alpha, its fade measured by the probe. The floor, although
            // at the same distance, is not faded, because floors count only when much closer.
            Host.Run(0.5f);
            Assert.InRange(DitherAlpha(beam.GetComponent<MeshRenderer>()), 0.45f, 0.55f);
            Assert.False(IsFaded(floor.GetComponent<MeshRenderer>()));
        }

        [Fact]
        public void Fallbacks_DitherToTransparent_ToHide()
        {
            Scene scene = Scene.Build();
            scene.Wall.SetActive(false);
            // With dither still the style, the rock on the line ends up on a transparent copy, the
            // first fallback.
            scene.Rock.transform.position = new Vector3(0f, 0f, -2.5f);
            Host.Run(1f);
            Assert.EndsWith("(SeeThrough alpha)", scene.Rock.GetComponent<MeshRenderer>().sharedMaterials[0].name);

            scene = Scene.Build();
            scene.Wall.SetActive(false);
            scene.Rock.transform.position = new Vector3(0f, 0f, -2.5f);
            // Destroying the alpha template removes the transparent fallback too, so the rock
            // keeps its own material and is hidden to shadows only.
            Object.Destroy(Shader.Find(Materials.AlphaTemplate));
            Host.Run(0.2f);
            MeshRenderer rock = scene.Rock.GetComponent<MeshRenderer>();
            Assert.Equal("rock", rock.sharedMaterials[0].name);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, rock.shadowCastingMode);
        }

        [Fact]
        public void FadeKindsNone_NothingFades_AndTheCameraIsPulledIn()
        {
            Scene scene = Scene.Build();
            // With FadeKinds at 0 no kind fades, and the camera is pulled in under 3 as well.
            Plugin.FadeKinds.Value = 0;
            Host.Run(1f);
            Assert.False(IsFaded(scene.Wall.GetComponent<MeshRenderer>()));
            Assert.False(IsFaded(scene.Tree.GetComponent<MeshRenderer>()));
            Assert.True(scene.CameraDistance() < 3f);
        }

        [Fact]
        public void EndOfFade_KeepsWhatOthersSet()
        {
            Scene scene = Scene.Build();
            MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
            // A property set by someone else before the fade must survive the fade.
            var own = new MaterialPropertyBlock();
            own.SetFloat("_Wetness", 0.5f);
            wall.SetPropertyBlock(own);
            Host.Run(1f);
            // Replacing the material mid-fade means the end of the fade must not put the original
            // back over the replacement.
            var replaced = new Material(Shader.Find("Custom/Piece"));
            wall.sharedMaterials = new[] { replaced };
            scene.Wall.transform.position += new Vector3(10f, 0f, 0f);
            Host.Run(1f);
            Assert.Same(replaced, wall.sharedMaterials[0]);
            wall.GetPropertyBlock(own);
            Assert.Equal(0.5f, own.GetFloat("_Wetness"));
            // Only the plugin's own dither property is reset, to 1, and the rest of the block is
            // kept.
            Assert.Equal(1f, own.GetFloat("_DitherAlpha"));
        }

        [Fact]
        public void DestroyedMidFade_ItsTransparentCopiesGo()
        {
            Scene scene = Scene.Build();
            Plugin.Style.Value = FadeMode.Transparent;
            MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
            Host.Run(1f);
            Material copy = wall.sharedMaterials[0];
            // Destroying the renderer mid-fade must also destroy its transparent copy. Unity's
            // overloaded == reports a destroyed object as null.
            Object.Destroy(wall);
            Host.Run(0.1f);
            Assert.True(copy == null);
        }
    }
}
