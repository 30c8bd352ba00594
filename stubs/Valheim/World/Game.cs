// Stand-in for Valheim's Game and PlayerProfile, not the real game: the profile keeps the player's logout
// point; a requested respawn finds the spawn point (the logout point raised onto the ground, else the
// ground at the world centre) and moves the local player there.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    private bool m_haveLogoutPoint;
    private Vector3 m_logoutPoint;

    public bool HaveLogoutPoint()
    {
        return m_haveLogoutPoint;
    }

    public Vector3 GetLogoutPoint()
    {
        return m_logoutPoint;
    }

    public void SetLogoutPoint(Vector3 point)
    {
        m_haveLogoutPoint = true;
        m_logoutPoint = point;
    }

    public void ClearLogoutPoint()
    {
        m_haveLogoutPoint = false;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private PlayerProfile m_playerProfile = new PlayerProfile();
    private bool m_requestRespawn;
    private float m_respawnTime;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void RequestRespawn(float delay)
    {
        m_requestRespawn = true;
        m_respawnTime = Time.time + delay;
    }

    private void Update()
    {
        if (!m_requestRespawn || Time.time < m_respawnTime || Player.m_localPlayer == null) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, Time.deltaTime)) return;
        m_requestRespawn = false;
        if (usedLogoutPoint) m_playerProfile.ClearLogoutPoint();
        Player.m_localPlayer.transform.position = point;
    }

    // False while there is no terrain under the point yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = m_playerProfile.HaveLogoutPoint();
        point = usedLogoutPoint ? m_playerProfile.GetLogoutPoint() : Vector3.zero;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(point, out float ground)) return false;
        if (!usedLogoutPoint || point.y < ground) point.y = ground;
        return true;
    }
}
