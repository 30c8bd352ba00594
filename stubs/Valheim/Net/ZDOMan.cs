// Stand-in for Valheim's ZDOMan, not the real game: the table of every network object in this process,
// created by ZNet.StartServer for one session id; nothing is written to disk.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextID = 1;

    internal ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, _nextID++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    // ZNetScene destroys the instance of a destroyed ZDO on its next Update.
    public void DestroyZDO(ZDO zdo)
    {
        // This removes the object at once, owned or not; the game only queues objects this session
        // owns.
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.Alive = false;
    }

    internal List<ZDO> GetAllZDOs() => new List<ZDO>(m_objectsByID.Values);
}
