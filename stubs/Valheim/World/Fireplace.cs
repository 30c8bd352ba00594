// Stand-in for Valheim's Fireplace and SmokeSpawner, not the real game: a fire that judges itself blocked
// when it sits under the terrain surface or solid cover lies straight above it, and a smoke outlet that
// is blocked when solid geometry lies just above it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    private const float CoverCheckDistance = 2f;

    public bool m_disableCoverCheck;
    public float m_coverCheckOffset = 0.5f;
    public SmokeSpawner m_smokeSpawner;

    private static int m_solidRayMask;
    private bool m_blocked;

    private void Awake()
    {
        if (m_solidRayMask == 0) m_solidRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    private void Update()
    {
        CheckUnderTerrain();
    }

    // Host/status helper: whether the last check found the fire covered.
    public bool IsBlocked()
    {
        return m_blocked;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckUnderTerrain()
    {
        Vector3 pos = transform.position;
        bool underTerrain = Heightmap.GetHeight(pos, out float height) && height > pos.y + m_coverCheckOffset;
        bool covered = !m_disableCoverCheck
            && Physics.Raycast(pos + Vector3.up * m_coverCheckOffset, Vector3.up, CoverCheckDistance, m_solidRayMask);
        m_blocked = underTerrain || covered;
    }
}

public class SmokeSpawner : MonoBehaviour
{
    public float m_testRadius = 0.5f;
    public float m_testHeight = 1f;

    private static int s_solidMask;

    public bool IsBlocked()
    {
        if (s_solidMask == 0) s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        return Physics.CheckSphere(transform.position + Vector3.up * m_testHeight, m_testRadius, s_solidMask);
    }
}
