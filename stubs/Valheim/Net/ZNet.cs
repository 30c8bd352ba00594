// Stand-in for Valheim's ZNet, World and ZNetPeer, not the real game: the server of one named world in this
// process. StartServer (stand-in only) sets up ZNet, ZDOMan and ZRoutedRpc for a new session; Save only
// raises WorldSaveStarted. Setting m_isServer = false makes this process act as a client of a server whose
// peer id is ServerPeerID (see ZRoutedRpc for who the sender of a call is then).
using System;
using System.IO;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    // Stand-in only: the server's peer id in the client role; sessions are numbered from ServerPeerID + 1.
    public const long ServerPeerID = 1000L;

    public static ZNet instance;

    private static World m_world;
    private static long s_lastSession = ServerPeerID;

    public bool m_isServer = true;

    private readonly ZNetPeer _serverPeer = new ZNetPeer(ServerPeerID);

    public static event Action WorldSaveStarted;

    // Stand-in only: what the host does to start a world; each call is a new session with an empty ZDOMan.
    public static ZNet StartServer(string worldName, string saveFolder)
    {
        if (instance != null) UnityEngine.Object.Destroy(instance.gameObject);
        m_world = new World(worldName, saveFolder);
        new ZDOMan(++s_lastSession);
        new ZRoutedRpc();

        var go = new GameObject("_ZNet");
        UnityEngine.Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<ZNet>();
        return instance;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public string GetWorldName() => m_world?.m_name;
    public static World GetWorld() => m_world;
    public ZNetPeer GetServerPeer() => m_isServer ? null : _serverPeer;

    public void Save()
    {
        WorldSaveStarted?.Invoke();
    }
}

public class World
{
    public string m_name;

    private readonly string _saveFolder;

    internal World(string name, string saveFolder)
    {
        m_name = name;
        _saveFolder = saveFolder;
    }

    public string GetDBPath() => Path.Combine(_saveFolder, m_name + ".db");
}

public class ZNetPeer
{
    public long m_uid;

    internal ZNetPeer(long uid)
    {
        m_uid = uid;
    }
}
