/*
 * Builds a small world of objects and reads back what the plugin has made of it. Build must run
 * first. It clears every object from an earlier scene and registers the shaders by name. It then
 * places the player, camera, wall, tree and rock, and adds the plugin last. Aim and CameraDistance
 * work from the Player and Camera fields that Build sets. Report joins Describe's line for each of
 * the three obstacles with the anti-aliasing method, the camera test distance and the hover
 * object.
 */
using System.Linq;
using SeeThrough;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;

namespace Example
{
    /// <summary>
    /// The host's part of the game: a small scene (the local player, the game camera behind it with
    /// TAA, a wall piece between them, a tree beside the line, a rock beyond the player) and the
    /// plugin added the way BepInEx adds it.
    /// </summary>
    public sealed class Scene
    {
        public Player Player;
        public GameCamera Camera;
        public PostProcessingProfile Profile;
        /// <summary>
        /// Tree holds the leaves child, which carries the renderer, not the trunk object with the
        /// collider; Report finds its MeshRenderer there.
        /// </summary>
        public GameObject Wall, Tree, Rock;
        public Plugin Plugin;

        public static Scene Build()
        {
            // GameObject.All is static, so without this reset the objects of a previous Build
            // would stay in every physics query and frame; Time.time also restarts at 0.
            Host.Reset();
            Shader piece = Shader.Create("Custom/Piece", "_Color", "_MainTex", "_Dither");
            Shader vegetation = Shader.Create("Custom/Vegetation", "_Color", "_MainTex", "_Cutoff", "_Dither");
            Shader rock = Shader.Create("Custom/Rock", "_Color", "_MainTex");
            // No material in this scene uses this shader; creating it only makes it findable by
            // name through Shader.Find.
            Shader.Create("Legacy Shaders/Transparent/Diffuse", "_Color", "_MainTex", "_Cutoff");

            var scene = new Scene();
            var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
            player.AddComponent<CapsuleCollider>().center = new Vector3(0f, 0.9f, 0f);
            scene.Player = player.AddComponent<Player>();

            var camera = new GameObject("Main Camera");
            camera.transform.position = new Vector3(0f, 2f, -5f);
            scene.Camera = camera.AddComponent<GameCamera>();
            // Aim reads both Player and Camera, so it can run only once both are set. From (0, 2,
            // -5) it turns the camera along (0, -0.83, 5) toward the chest at (0, 1.17, 0).
            scene.Aim(Vector3.zero);
            scene.Profile = new PostProcessingProfile();
            scene.Profile.antialiasing.enabled = true;
            scene.Profile.antialiasing.settings = new AntialiasingModel.Settings { method = AntialiasingModel.Method.Taa };
            var effects = camera.AddComponent<CameraEffects>();
            effects.m_postProcessing = camera.AddComponent<PostProcessingBehaviour>();
            effects.m_postProcessing.profile = scene.Profile;
            effects.m_amplifyOcclusion = camera.AddComponent<AmplifyOcclusionEffect>();

            // The box spans x -2 to 2, y 0 to 3 and z -2.6 to -2.4, so it crosses the line from
            // the camera at z -5 to the player at z 0.
            scene.Wall = Solid("wood_wall", new Vector3(0f, 0f, -2.5f), new Vector3(4f, 3f, 0.2f), "piece", piece);
            scene.Wall.AddComponent<ZNetView>();
            scene.Wall.AddComponent<Piece>();
            scene.Wall.AddComponent<WearNTear>();

            // Only the canopy, a child of the tree, reaches over the line; the trunk stands beside it.
            var tree = new GameObject("Beech") { layer = LayerMask.NameToLayer("static_solid") };
            tree.transform.position = new Vector3(1f, 0f, -2f);
            // The trunk bounds span x 0.7 to 1.3, so the trunk stands 0.7 m beside the view line,
            // which runs along x 0.
            var trunk = tree.AddComponent<CapsuleCollider>();
            trunk.center = new Vector3(0f, 2f, 0f);
            trunk.radius = 0.3f;
            trunk.height = 4f;
            tree.AddComponent<ZNetView>();
            tree.AddComponent<TreeBase>();
            scene.Tree = new GameObject("Beech leaves");
            scene.Tree.transform.parent = tree.transform;
            scene.Tree.transform.position = tree.transform.position;
            // The leaves get a renderer but no collider. Their box spans x -0.5 to 2.5 and z -3.5
            // to -0.5, over the view line, yet a physics cast along that line finds nothing of
            // them.
            Draw(scene.Tree, new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(3f, 3f, 3f)), vegetation);

            scene.Rock = Solid("rock", new Vector3(0f, 0f, 3f), new Vector3(2f, 2f, 2f), "static_solid", rock);

            // AddComponent runs the plugin's Awake at once, so its settings, Fader and patches are
            // made after every object above exists.
            scene.Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return scene;
        }

        /// <summary>A box-shaped object: a collider and a renderer of the same size, standing on position.</summary>
        public static GameObject Solid(string name, Vector3 position, Vector3 size, string layer, Shader shader)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            var box = go.AddComponent<BoxCollider>();
            // Half the height as the centre puts the base on position: the wall, with size y 3,
            // gets centre y 1.5 and spans y 0 to 3.
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            box.size = size;
            Draw(go, new Bounds(box.center, size), shader);
            return go;
        }

        public static MeshRenderer Draw(GameObject go, Bounds localBounds, Shader shader)
        {
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.localBounds = localBounds;
            // Each material is named after its object, so Describe reads style none until a
            // material whose name ends in dither) or alpha) takes its place.
            renderer.sharedMaterials = new[] { new Material(shader) { name = go.name } };
            return renderer;
        }

        /// <summary>Turns the camera to the player's chest, moved by offset.</summary>
        public void Aim(Vector3 offset)
        {
            Vector3 chest = Player.transform.position + new Vector3(0f, 1.17f, 0f) + offset;
            Camera.transform.forward = chest - Camera.transform.position;
        }

        /// <summary>How far from the player's head the game's camera test lets the camera stand.</summary>
        public float CameraDistance()
        {
            Vector3 head = Player.GetHeadPoint();
            Vector3 toCamera = Camera.transform.position - head;
            Camera.RayTestPoint(head, Vector3.zero, toCamera.normalized, toCamera.magnitude, out float distance);
            return distance;
        }

        public static string Describe(Renderer r)
        {
            Material m = r.sharedMaterials[0];
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            string style = m.name.EndsWith("dither)") ? "Dither" : m.name.EndsWith("alpha)") ? "Transparent" : "none";
            float alpha = style == "Dither" ? block.GetFloat("_DitherAlpha") : m.color.a;
            bool hidden = r.forceRenderingOff || r.shadowCastingMode == ShadowCastingMode.ShadowsOnly;
            // An untouched wall has a fresh white material and reads "wood_wall    style none
            // alpha 1.00 hidden False": the name is padded to 12 characters and the style to 11.
            return $"{r.gameObject.name,-12} style {style,-11} alpha {alpha:F2} hidden {hidden}";
        }

        public string Report()
        {
            var lines = new[] { Wall, Tree, Rock }.Select(go => "  " + Describe(go.GetComponent<MeshRenderer>())).ToList();
            lines.Add($"  anti-aliasing {Profile.antialiasing.settings.method}");
            lines.Add($"  camera distance {CameraDistance():F2} of {Vector3.Distance(Player.GetHeadPoint(), Camera.transform.position):F2}");
            lines.Add($"  hover object {Player.FindHoverObject()?.name ?? "none"}");
            return string.Join("\n", lines);
        }
    }
}
