// Stand-in for Valheim's ZNetView, not the real game: ties a GameObject to its ZDO and holds the object's
// RPC handlers. InvokeRPC runs the handlers on this view at once (in one process the owner's side is here
// too), with our session id as sender. A ZDO that is not persistent lives only as long as its instance.
using System;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // ZNetScene hands the ZDO an instance is created for to the view's Awake through this.
    internal static ZDO m_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO _zdo;
    private readonly RpcTable _methods = new RpcTable();

    // Without a ZDOMan (no world running, or an active prefab template) the view stays invalid.
    private void Awake()
    {
        ZDO zdo = m_initZDO;
        m_initZDO = null;
        if (zdo == null)
        {
            if (ZDOMan.instance == null) return;
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            zdo.Persistent = m_persistent;
            zdo.Distant = m_distant;
            zdo.Type = m_type;
            zdo.SetRotation(transform.rotation);
        }
        zdo.SetPrefab(GetPrefabName().GetStableHashCode());
        _zdo = zdo;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (_zdo == null) return;
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(_zdo, this);
        if (!_zdo.Persistent && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(_zdo);
        _zdo = null;
    }

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null && _zdo.Alive;
    public bool IsOwner() => IsValid() && _zdo.IsOwner();
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register<T>(string name, Action<long, T> f)
    {
        _methods.Add(name, new[] { typeof(T) }, (sender, a) => f(sender, (T)a[0]));
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        _methods.Invoke(method, ZDOMan.GetSessionID(), parameters);
    }
}
