/*
 * Integration tests drive the plugin through a built scene and a simulated clock, one test for
 * each job it does: binding settings, fading what blocks the view, switching anti-aliasing,
 * letting the camera and hover pass through, and undoing all of it. Each test starts from
 * Scene.Build, changes settings or objects, advances time with Host.Run or Host.Frame, then checks
 * renderer materials, property blocks, shadow modes and camera distance. Several tests build a
 * fresh scene again and again in a loop, and later passes expect fading after an earlier pass
 * turned it off or changed the style. Those loops therefore only pass if each build starts from
 * its own settings.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Example;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using Xunit;
using static SeeThrough.Tests.Fixture;
using Object = UnityEngine.Object;

namespace SeeThrough.Tests
{
    /// <summary>One test a job, through the Plugin as the host adds it.</summary>
    public class JobTests
    {
        /// <summary>
        /// An empty component that only marks its object as an Interactable, which is enough for
        /// the crosshair fade to leave that object alone.
        /// </summary>
        private sealed class Chest : MonoBehaviour, Interactable
        {
        }

        [Fact]
        public void Load_BindsSettingsAndPatches_UnloadPutsEverythingBack()
        {
            Scene scene = null;
            // Building the scene loads the plugin, so its log output is captured here to check
            // that the load wrote no warning.
            string log = Log(() => scene = Scene.Build());
            Assert.DoesNotContain("Warning", log);
            Assert.NotNull(Plugin.Log);
            // Reads every private static ConfigEntry field by reflection. The count of 21 must
            // change whenever a setting is added or removed, and each entry must carry exactly one
            // ConfigurationManagerAttributes tag.
            var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.FieldType.Name.StartsWith("ConfigEntry")).Select(f => f.GetValue(null)).ToList();
            Assert.Equal(21, entries.Count);
            Assert.All(entries, e => Assert.IsType<ConfigurationManagerAttributes>(
                Assert.Single(((ConfigDescription)e.GetType().GetProperty("Description").GetValue(e)).Tags)));

            MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
            Material original = wall.sharedMaterials[0];
            // One simulated second lets the wall fade and keeps the camera at its full distance of
            // 5, showing the patches are live before the plugin is unloaded.
            Host.Run(1f);
            Assert.True(IsFaded(wall));
            Assert.Equal(5f, scene.CameraDistance(), 2);

            // Destroying the plugin's object is the unload. Every check after it expects the state
            // from before load: the original shared material, no property block, TAA again, the
            // camera pulled in under 3 by the wall, and hover stopping at the wall.
            Object.Destroy(scene.Plugin.gameObject);
            Assert.Same(original, wall.sharedMaterials[0]);
            Assert.False(wall.HasPropertyBlock());
            Assert.Equal(AntialiasingModel.Method.Taa, scene.Profile.antialiasing.settings.method);
            Assert.True(scene.CameraDistance() < 3f);
            Assert.Same(scene.Wall, scene.Player.FindHoverObject());
        }

        [Fact]
        public void LineFade_FadesTheWallToOpacity_AndPutsItBackOnceOutOfTheWay()
        {
            Scene scene = Scene.Build();
            MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
            Material original = wall.sharedMaterials[0];
            Host.Run(1f);
            // The dithered wall's alpha should settle on the configured opacity, to three
            // decimals.
            Assert.Equal(Plugin.Opacity.Value, DitherAlpha(wall), 3);

            // Moving the wall 10 units sideways takes it off the camera-to-player line, so after
            // another second it must be fully restored, with shadows on and rendering not forced
            // off.
            scene.Wall.transform.position += new Vector3(10f, 0f, 0f);
            Host.Run(1f);
            Assert.Same(original, wall.sharedMaterials[0]);
            Assert.False(wall.HasPropertyBlock());
            Assert.Equal(ShadowCastingMode.On, wall.shadowCastingMode);
            Assert.False(wall.forceRenderingOff);

            // With the fades at their cap, a renderer that cannot start does not stop a later
            // renderer of its object from being held, on the line or beside the camera.
            foreach (var (at, size) in new[] { (new Vector3(0f, 0f, -2.5f), new Vector3(4f, 3f, 0.2f)),
                                               (new Vector3(0.9f, 1.8f, -5f), Vector3.one * 0.4f) })
            {
                scene = Scene.Build();
                scene.Wall.SetActive(false);
                Shader piece = Shader.Find("Custom/Piece");
                // Three stacks are built, each with 48 renderers (the stack itself plus 47
                // planks), and left inactive so they can be switched on later to use up the fades.
                var stacks = new GameObject[3];
                for (int k = 0; k < stacks.Length; k++)
                {
                    stacks[k] = Scene.Solid("stack", new Vector3(0f, 0f, -3f), new Vector3(4f, 3f, 0.2f), "piece", piece);
                    for (int j = 0; j < 47; j++)
                    {
                        var plank = new GameObject("plank");
                        plank.transform.parent = stacks[k].transform;
                        plank.transform.position = stacks[k].transform.position;
                        Scene.Draw(plank, stacks[k].GetComponent<MeshRenderer>().localBounds, piece);
                    }
                    stacks[k].SetActive(false);
                }
                GameObject hut = Scene.Solid("hut", at, size, "piece", piece);
                var beam = new GameObject("beam");
                beam.transform.parent = hut.transform;
                beam.transform.position = at;
                MeshRenderer held = Scene.Draw(beam, hut.GetComponent<MeshRenderer>().localBounds, piece);
                // The hut's own renderer is disabled so that only its beam can start fading, and
                // the check after one second confirms the beam is held.
                hut.GetComponent<MeshRenderer>().enabled = false;
                Host.Run(1f);
                Assert.True(IsFaded(held));

                // Switching on the stacks fills the fades. Then the hut's renderer is enabled
                // again and cannot start, and the beam must stay faded regardless.
                foreach (GameObject stack in stacks) stack.SetActive(true);
                Host.Run(0.5f);
                hut.GetComponent<MeshRenderer>().enabled = true;
                Host.Run(1f);
                Assert.True(IsFaded(held));
            }
        }

        [Fact]
        public void Styles_DitherSharesClones_TransparentCopies_HideSwitchesOff()
        {
            Scene scene = Scene.Build();
            MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
            // A second wall at z -1.8 uses the same shader and the same shared materials, so with
            // dither both must end up on the one clone.
            GameObject second = Scene.Solid("wood_wall", new Vector3(0f, 0f, -1.8f), new Vector3(4f, 3f, 0.2f), "piece",
                                            wall.sharedMaterials[0].shader);
            second.AddComponent<Piece>();
            MeshRenderer other = second.GetComponent<MeshRenderer>();
            other.sharedMaterials = wall.sharedMaterials;
            Host.Run(1f);
            Assert.EndsWith("(SeeThrough dither)", wall.sharedMaterials[0].name);
            // The same object, not merely an equal one: dither shares a single clone, while the
            // second wall's own alpha is still checked to be below 1.
            Assert.Same(wall.sharedMaterials[0], other.sharedMaterials[0]);
            Assert.True(DitherAlpha(other) < 1f);

            scene = Scene.Build();
            // Transparent puts the opacity into the copy's colour alpha and leaves no property
            // block on the renderer.
            Plugin.Style.Value = FadeMode.Transparent;
            wall = scene.Wall.GetComponent<MeshRenderer>();
            Host.Run(1f);
            Assert.EndsWith("(SeeThrough alpha)", wall.sharedMaterials[0].name);
            Assert.Equal(Plugin.Opacity.Value, wall.sharedMaterials[0].color.a, 3);
            Assert.False(wall.HasPropertyBlock());

            // With Hide, FadeShadows true switches rendering off and leaves shadows on, while
            // false keeps the renderer on but draws shadows only.
            foreach (bool shadows in new[] { true, false })
            {
                scene = Scene.Build();
                Plugin.Style.Value = FadeMode.Hide;
                Plugin.FadeShadows.Value = shadows;
                wall = scene.Wall.GetComponent<MeshRenderer>();
                Host.Run(0.2f);
                Assert.Equal(shadows, wall.forceRenderingOff);
                Assert.Equal(shadows ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly, wall.shadowCastingMode);
            }
        }

        [Fact]
        public void Plants_ACanopyOverTheLineFades_ThoughItsTrunkStandsBeside()
        {
            Scene scene = Scene.Build();
            Host.Run(1f);
            Assert.True(IsFaded(scene.Tree.GetComponent<MeshRenderer>()));

            scene = Scene.Build();
            // With CanopyReach at zero the canopy no longer counts, so a tree whose trunk stands
            // beside the line stays as it is.
            Plugin.CanopyReach.Value = 0f;
            Host.Run(1f);
            Assert.False(IsFaded(scene.Tree.GetComponent<MeshRenderer>()));
        }

        [Fact]
        public void Crosshair_FadesWhatTheAimCrossesShortOfThePlayer_ButNotInteractables()
        {
            Scene scene = Scene.Build();
            scene.Wall.SetActive(false);
            // Aiming to the left puts the fence and the chest along the aim, short of the player.
            // Only the Chest component tells them apart.
            scene.Aim(new Vector3(-2f, 0f, 0f));
            GameObject fence = Scene.Solid("fence", new Vector3(-1f, 1.2f, -2.5f), Vector3.one * 0.6f, "piece",
                                           Shader.Find("Custom/Piece"));
            GameObject chest = Scene.Solid("chest", new Vector3(-1.4f, 1.1f, -1.5f), Vector3.one * 0.6f, "piece",
                                           Shader.Find("Custom/Piece"));
            chest.AddComponent<Chest>();
            Host.Run(1f);
            Assert.True(IsFaded(fence.GetComponent<MeshRenderer>()));
            Assert.False(IsFaded(chest.GetComponent<MeshRenderer>()));
        }

        [Fact]
        public void CloseRange_TheObjectAroundTheCameraFadesFast()
        {
            Scene scene = Scene.Build();
            scene.Wall.SetActive(false);
            // A 4 m tent centred at z -6 encloses the camera, which sits 5 behind the player.
            // After only 0.2 s it must already draw shadows only.
            GameObject tent = AsMesh(Scene.Solid("tent", new Vector3(0f, 0f, -6f), new Vector3(4f, 4f, 4f), "piece",
                                                 Shader.Find("Custom/Piece")));
            Host.Run(0.2f);
            Assert.Equal(ShadowCastingMode.ShadowsOnly, tent.GetComponent<MeshRenderer>().shadowCastingMode);
        }

        [Fact]
        public void CameraPassThrough_TheCameraIsNotPulledInByTheWall()
        {
            Scene scene = Scene.Build();
            // After a single frame, pass-through keeps the camera at its full 5 even though the
            // wall lies between. Turning it off lets the wall pull the camera under 3.
            Host.Frame();
            Assert.Equal(5f, scene.CameraDistance(), 2);

            Plugin.CameraPassThrough.Value = false;
            Host.Frame();
            Assert.True(scene.CameraDistance() < 3f);
        }

        [Fact]
        public void Hover_PassesTheFadedWall()
        {
            Scene scene = Scene.Build();
            Host.Run(1f);
            // Once the wall is faded, hover looks through it to the rock behind, and with the
            // plugin disabled it stops at the wall again.
            Assert.Same(scene.Rock, scene.Player.FindHoverObject());

            Plugin.Enabled.Value = false;
            Host.Run(0.1f);
            Assert.Same(scene.Wall, scene.Player.FindHoverObject());
        }

        [Fact]
        public void AntiAliasing_IsFxaaWhileDithering_AndTaaAgainAfter()
        {
            Scene scene = Scene.Build();
            Host.Frame();
            // While dither is the style the profile is set to FXAA, and switching the style to
            // Transparent brings back TAA on the next frame.
            Assert.Equal(AntialiasingModel.Method.Fxaa, scene.Profile.antialiasing.settings.method);

            Plugin.Style.Value = FadeMode.Transparent;
            Host.Frame();
            Assert.Equal(AntialiasingModel.Method.Taa, scene.Profile.antialiasing.settings.method);
        }

        [Fact]
        public void Pauses_NothingStaysFaded()
        {
            // Each action ends fading in its own way. After any of them the wall must be unfaded,
            // with no property block left behind.
            var pauses = new Action<Scene>[]
            {
                s => Plugin.Enabled.Value = false,
                s => Object.Destroy(s.Player.gameObject),
                s => Object.Destroy(s.Camera.gameObject),
                s => s.Player.m_dead = true,
                s => s.Camera.m_freeFly = true,
                s => s.Camera.enabled = false,
                s =>
                {
                    // Place mode only stops fading when WhileBuilding is off, so that setting is
                    // cleared first.
                    Plugin.WhileBuilding.Value = false;
                    s.Player.m_placeMode = true;
                },
            };
            foreach (Action<Scene> pause in pauses)
            {
                Scene scene = Scene.Build();
                MeshRenderer wall = scene.Wall.GetComponent<MeshRenderer>();
                Host.Run(1f);
                Assert.True(IsFaded(wall));

                pause(scene);
                Host.Run(1f);
                Assert.False(IsFaded(wall));
                Assert.False(wall.HasPropertyBlock());
            }
        }

        [Fact]
        public void Diagnostics_TheCameraEffectsAreLoggedOnce()
        {
            string log = Log(() =>
            {
                Scene.Build();
                Host.Run(0.5f);
            });
            // Half a second of frames must write the camera effects line exactly once, not once
            // per frame.
            Assert.Contains("Camera effects: antialiasing on (Taa)", log);
            Assert.Single(log.Split('\n'), line => line.Contains("Camera effects:"));
        }
    }
}
