// Stand-in for the game's own classes: the few members the plugin calls, and the casts of the
// camera collision test and the hover ray that its patches replace. Not the game's code.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.PostProcessing;

public interface Interactable
{
}

public class Character : MonoBehaviour
{
    public bool m_dead;

    public bool IsDead() => m_dead;

    public Vector3 GetHeadPoint() => transform.position + Vector3.up * 1.8f;
}

public sealed class Player : Character
{
    public static Player m_localPlayer;

    public bool m_placeMode;

    private void Awake() => m_localPlayer = this;

    public bool InPlaceMode() => m_placeMode;

    /// <summary>The nearest object on the camera's aim that is not this player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by Harmony
    public GameObject FindHoverObject()
    {
        Transform cam = GameCamera.instance.transform;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character");
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 50f, mask);
        return hits.OrderBy(h => h.distance).Select(h => h.collider)
            .FirstOrDefault(c => c.GetComponentInParent<Player>() != this)?.gameObject;
    }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public bool m_freeFly;
    public float m_raycastWidth = 0.35f;
    public int m_blockCameraMask;

    private void Awake()
    {
        instance = this;
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    /// <summary>
    /// How far the camera may stand from point along direction: wide and thin casts from the point
    /// and from the point shifted by offset, the nearest hit wins.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by Harmony
    public bool RayTestPoint(Vector3 point, Vector3 offset, Vector3 direction, float maxDist, out float distance)
    {
        bool wide = Physics.SphereCast(point, m_raycastWidth, direction, out RaycastHit a, maxDist, m_blockCameraMask);
        bool wideOffset = Physics.SphereCast(point + offset, m_raycastWidth, direction, out RaycastHit b, maxDist,
                                             m_blockCameraMask);
        bool thin = Physics.Raycast(point, direction, out RaycastHit c, maxDist, m_blockCameraMask);
        bool thinOffset = Physics.Raycast(point + offset, direction, out RaycastHit d, maxDist, m_blockCameraMask);
        distance = Mathf.Min(Mathf.Min(wide ? a.distance : maxDist, wideOffset ? b.distance : maxDist),
                             Mathf.Min(thin ? c.distance : maxDist, thinOffset ? d.distance : maxDist));
        return wide || wideOffset || thin || thinOffset;
    }
}

/// <summary>The camera's screen-space ambient occlusion component.</summary>
public sealed class AmplifyOcclusionEffect : MonoBehaviour
{
    public bool Downsample, BlurEnabled, FilterEnabled;
    public float FilterBlending;
}

public sealed class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;

    public PostProcessingBehaviour m_postProcessing;
    public AmplifyOcclusionEffect m_amplifyOcclusion;
    public Behaviour m_dof;

    private void Awake() => instance = this;
}

public sealed class ItemDrop : MonoBehaviour { }
public sealed class Ship : MonoBehaviour { }
public sealed class ZNetView : MonoBehaviour { }
public sealed class LocationProxy : MonoBehaviour { }
public sealed class Location : MonoBehaviour { }
public sealed class Piece : MonoBehaviour { }
public sealed class WearNTear : MonoBehaviour { }
public sealed class TreeBase : MonoBehaviour { }
public sealed class TreeLog : MonoBehaviour { }
public sealed class MineRock : MonoBehaviour { }
public sealed class MineRock5 : MonoBehaviour { }
