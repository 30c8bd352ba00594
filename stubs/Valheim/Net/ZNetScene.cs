// Stand-in for Valheim's ZNetScene, not the real game: the prefab catalogue by name hash and the live
// instance of each ZDO; its Update destroys instances whose ZDO is gone and instantiates the prefab for
// every ZDO of a known prefab that has no instance. RemoveAllInstances (stand-in only) is a zone unload.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> _namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> _instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> _unspawnable = new HashSet<ZDO>();
    private int _indexedCount = -1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        IndexPrefabs();
        // Views that woke before the scene existed are already instances of their ZDOs.
        foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            if (view.IsValid()) AddInstance(view.GetZDO(), view);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Prefabs the host adds to m_prefabs after Awake are indexed on the next lookup.
    private void IndexPrefabs()
    {
        _namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null) _namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        _indexedCount = m_prefabs.Count;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (_indexedCount != m_prefabs.Count) IndexPrefabs();
        return _namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            _instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) _instances.Remove(zdo);
    }

    private void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(_instances))
        {
            if (pair.Value == null)
            {
                _instances.Remove(pair.Key);
            }
            else if (!pair.Key.Alive)
            {
                _instances.Remove(pair.Key);
                UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
        }

        if (ZDOMan.instance == null) return;
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (_instances.ContainsKey(zdo) || _unspawnable.Contains(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab != null) CreateObject(zdo, prefab);
        }
    }

    private void CreateObject(ZDO zdo, GameObject prefab)
    {
        GameObject go;
        ZNetView.m_initZDO = zdo;
        try
        {
            go = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        }
        finally
        {
            ZNetView.m_initZDO = null;
        }
        // A prefab without an active ZNetView at its root can't carry the ZDO: don't retry it every frame.
        if (!_instances.ContainsKey(zdo))
        {
            _unspawnable.Add(zdo);
            UnityEngine.Object.Destroy(go);
            Debug.LogWarning($"ZNetScene: prefab {prefab.name} has no active ZNetView for {zdo}");
        }
    }

    // Stand-in only: a zone unload. Instances that can come back (their prefab is known) are destroyed,
    // keeping persistent ZDOs, so the next Update recreates them; the local player stays.
    public void RemoveAllInstances()
    {
        GameObject player = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(_instances))
        {
            if (pair.Value == null || pair.Value.gameObject == player || GetPrefab(pair.Key.GetPrefab()) == null) continue;
            UnityEngine.Object.Destroy(pair.Value.gameObject);
        }
    }
}
