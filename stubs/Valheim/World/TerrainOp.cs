// Stand-in for Valheim's TerrainOp and TerrainModifier, not the real game: an op object that, when it
// wakes in the world, hands its settings to the TerrainComp of every heightmap it touches, then goes.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainModifier
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset
    }
}

public class TerrainOp : MonoBehaviour
{
    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        // Falloff exponent of a raise toward its rim; 0 raises the whole disc evenly.
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;

        // The op's object carries nothing the settings need; it is accepted as the caller passes it.
        public void Serialize(ZPackage pkg, GameObject op)
        {
            pkg.Write(m_levelOffset);
            pkg.Write(m_level);
            pkg.Write(m_levelRadius);
            pkg.Write(m_square);
            pkg.Write(m_raise);
            pkg.Write(m_raiseRadius);
            pkg.Write(m_raisePower);
            pkg.Write(m_raiseDelta);
            pkg.Write(m_smooth);
            pkg.Write(m_smoothRadius);
            pkg.Write(m_paintCleared);
            pkg.Write(m_paintHeightCheck);
            pkg.Write((int)m_paintType);
            pkg.Write(m_paintRadius);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_levelOffset = pkg.ReadSingle();
            m_level = pkg.ReadBool();
            m_levelRadius = pkg.ReadSingle();
            m_square = pkg.ReadBool();
            m_raise = pkg.ReadBool();
            m_raiseRadius = pkg.ReadSingle();
            m_raisePower = pkg.ReadSingle();
            m_raiseDelta = pkg.ReadSingle();
            m_smooth = pkg.ReadBool();
            m_smoothRadius = pkg.ReadSingle();
            m_paintCleared = pkg.ReadBool();
            m_paintHeightCheck = pkg.ReadBool();
            m_paintType = (TerrainModifier.PaintType)pkg.ReadInt();
            m_paintRadius = pkg.ReadSingle();
        }

        public float GetRadius()
        {
            float radius = 0f;
            if (m_level) radius = Mathf.Max(radius, m_levelRadius);
            if (m_raise) radius = Mathf.Max(radius, m_raiseRadius);
            if (m_smooth) radius = Mathf.Max(radius, m_smoothRadius);
            if (m_paintCleared) radius = Mathf.Max(radius, m_paintRadius);
            return radius;
        }
    }

    // Set while placement ghosts are made, so a ghost's op does not edit the terrain.
    public static bool m_forceDisableTerrainOps;

    public Settings m_settings = new Settings();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_forceDisableTerrainOps) return;
        Vector3 pos = transform.position;
        float radius = m_settings.GetRadius();
        foreach (Heightmap hm in Heightmap.GetAllHeightmaps())
        {
            if (hm.IsLod() || !hm.IsPointInside(pos, radius)) continue;
            hm.GetAndCreateTerrainCompiler().ApplyOperation(pos, m_settings);
        }
        Destroy(gameObject);
    }
}
