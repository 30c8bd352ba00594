// Stand-in for Valheim's PrivateArea and Location, not the real game: wards that deny building to anyone
// but their owner within their radius, and locations that forbid building within theirs.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_wards = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    // The session allowed inside; the ward's placer unless the host sets another.
    public long m_ownerID;

    private void Awake()
    {
        s_wards.Add(this);
        if (m_ownerID == 0L) m_ownerID = ZDOMan.GetSessionID();
    }

    private void OnDestroy()
    {
        s_wards.Remove(this);
    }

    // False when an enabled ward not owned by this session covers any part of the circle.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea ward in s_wards)
        {
            if (!ward.m_enabled || ward.m_ownerID == ZDOMan.GetSessionID()) continue;
            if (Vector3.Distance(ward.transform.position, point) <= ward.m_radius + radius) return false;
        }
        return true;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_locations = new List<Location>();

    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake()
    {
        s_locations.Add(this);
    }

    private void OnDestroy()
    {
        s_locations.Remove(this);
    }

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_locations)
        {
            if (!location.m_noBuild) continue;
            Vector3 d = location.transform.position - point;
            d.y = 0f;
            if (d.magnitude <= location.m_exteriorRadius) return true;
        }
        return false;
    }
}
