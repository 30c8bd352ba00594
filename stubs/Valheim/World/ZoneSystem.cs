// Stand-in for Valheim's ZoneSystem, not the real game: the sea level, the 64 m zone grid and the
// ground height under a point, read from the heightmaps.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Zones are centred on multiples of the zone size.
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s(Mathf.FloorToInt((point.x + ZoneSize * 0.5f) / ZoneSize),
            Mathf.FloorToInt((point.z + ZoneSize * 0.5f) / ZoneSize));
    }

    // The ground height, or the point's own height where there is no terrain; read here, not through the other
    // overload, as each is patched on its own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGroundHeight(Vector3 p)
    {
        return Heightmap.GetHeight(p, out float height) ? height : p.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        return Heightmap.GetHeight(p, out height);
    }
}
