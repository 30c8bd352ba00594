/*
 * Builds one hidden TerrainOp prefab that paints dirt, registers it with the item database, and
 * asks a terrain component over the network to apply it at a point. Register must run first,
 * because Request does nothing until the prefab exists.
 */
using UnityEngine;

namespace Terraform.Patches;

public static class DirtPaintOp
{
    public const string PrefabName = "tfm_dirt_paint";
    public const float Radius = 1f;
    private const string ApplyOperationRpc = "RPC_ApplyOperation";

    private static TerrainOp _prefab;

    public static void Register(ObjectDB db)
    {
        // The prefab is built once per process. Its holder is inactive, so the TerrainOp child
        // never runs as a live object, and DontDestroyOnLoad keeps it across scene loads.
        if (_prefab == null)
        {
            GameObject holder = new GameObject("TerraformTerrainOpPrefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);

            GameObject prefabObject = new GameObject(PrefabName);
            prefabObject.transform.SetParent(holder.transform, false);
            _prefab = prefabObject.AddComponent<TerrainOp>();
            _prefab.m_settings = new TerrainOp.Settings
            {
                m_level = false,
                m_raise = false,
                m_smooth = false,
                m_paintCleared = true,
                m_paintHeightCheck = false,
                m_paintType = TerrainModifier.PaintType.Dirt,
                m_paintRadius = Radius,
            };
        }

        // The Contains check stops repeated calls, including calls on a newly created ObjectDB,
        // from adding the prefab twice.
        if (!db.m_terrainOps.Contains(_prefab))
        {
            db.m_terrainOps.Add(_prefab);
        }
    }

    public static void Request(TerrainComp tc, Vector3 worldPos)
    {
        if (_prefab == null)
        {
            return;
        }

        ZNetView view = tc.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }

        // The payload is written in this order: the position, a false flag, then the prefab's
        // serialized settings.
        ZPackage package = new ZPackage();
        package.Write(worldPos);
        package.Write(false);
        _prefab.m_settings.Serialize(package, _prefab.gameObject);
        view.InvokeRPC(ApplyOperationRpc, package);
    }
}
