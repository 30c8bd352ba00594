// Stand-in for Valheim's WaterVolume, Floating and LiquidType, not the real game: a zone's body of
// water with a flat surface (its surface renderer's height, else sea level) over its heightmap's square,
// which hands floating objects in it their level (characters take theirs each step); Floating lifts its
// object to that level and keeps it there while it floats.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum LiquidType
{
    Water,
    Tar,
    All
}

public class WaterVolume : MonoBehaviour
{
    internal const float NoWater = -10000f;
    private static readonly List<WaterVolume> s_volumes = new List<WaterVolume>();

    public Heightmap m_heightmap;
    public MeshRenderer m_waterSurface;

    private void Awake()
    {
        s_volumes.Add(this);
    }

    private void OnDestroy()
    {
        s_volumes.Remove(this);
    }

    internal static WaterVolume FindVolume(Vector3 p)
    {
        foreach (WaterVolume volume in s_volumes)
        {
            if (volume.IsInside(p)) return volume;
        }
        return null;
    }

    internal bool IsInside(Vector3 p)
    {
        return m_heightmap != null && m_heightmap.IsPointInside(p, 0f);
    }

    // Calm water: the surface is flat, whatever the wave factor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f)
    {
        if (!IsInside(point)) return NoWater;
        if (m_waterSurface != null) return m_waterSurface.transform.position.y;
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    }

    private void Update()
    {
        // Characters take their level themselves each step (Character.FixedUpdate).
        foreach (Floating floating in Floating.s_floating)
        {
            Vector3 p = floating.transform.position;
            if (IsInside(p)) floating.SetLiquidLevel(GetWaterSurface(p), LiquidType.Water, this);
        }
    }
}

public class Floating : MonoBehaviour
{
    internal static readonly List<Floating> s_floating = new List<Floating>();

    // How far below the surface the object's origin rides, and how fast it rises to it.
    public float m_waterLevelOffset;
    public float m_riseSpeed = 2f;

    private float m_liquidLevel = WaterVolume.NoWater;
    private LiquidType m_liquidType;
    private WaterVolume m_previousVolume;
    private bool m_afloat;

    private void Awake()
    {
        s_floating.Add(this);
    }

    private void OnDestroy()
    {
        s_floating.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut)
    {
        if (previousAndOut == null || !previousAndOut.IsInside(p)) previousAndOut = WaterVolume.FindVolume(p);
        return previousAndOut != null ? previousAndOut.GetWaterSurface(p) : WaterVolume.NoWater;
    }

    // The highest surface of the water volumes (for water) and of the liquid volumes of the type.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = WaterVolume.NoWater;
        if (type != LiquidType.Tar)
        {
            WaterVolume volume = WaterVolume.FindVolume(p);
            if (volume != null) level = volume.GetWaterSurface(p, waveFactor);
        }
        foreach (LiquidVolume liquid in FindObjectsByType<LiquidVolume>(FindObjectsSortMode.None))
        {
            if (type == LiquidType.All || liquid.m_liquidType == type) level = Mathf.Max(level, liquid.GetSurface(p));
        }
        return level;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsUnderWater(Vector3 p, ref WaterVolume previousAndOut)
    {
        return GetWaterLevel(p, ref previousAndOut) > p.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        m_liquidLevel = level;
        m_liquidType = type;
    }

    // The level handed in since the last step, or the water here, lifts the object toward the surface; once
    // afloat it rides the surface down as the water sinks, while there is water under it.
    private void FixedUpdate()
    {
        Vector3 pos = transform.position;
        float level = Mathf.Max(m_liquidLevel, GetWaterLevel(pos, ref m_previousVolume));
        m_liquidLevel = WaterVolume.NoWater;
        float target = level - m_waterLevelOffset;
        m_afloat = level > WaterVolume.NoWater && (m_afloat || pos.y < target);
        if (!m_afloat) return;
        pos.y = pos.y < target ? Mathf.Min(target, pos.y + m_riseSpeed * Time.deltaTime) : target;
        transform.position = pos;
    }
}
