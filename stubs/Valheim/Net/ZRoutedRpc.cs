// Stand-in for Valheim's ZRoutedRpc, not the real game: peer-addressed calls, all delivered at once to the
// handlers registered in this one process.
//
// One process holds a single peer whose id is ZDOMan.GetSessionID(). Who the handler sees as the sender
// depends on ZNet.m_isServer:
// - server role (default): every call reaches our own handlers from our own session id, as when the
//   server calls itself; calls to any other peer id are dropped (no such peer here).
// - client role (a test sets m_isServer = false; GetServerPeer() then has the fixed ZNet.ServerPeerID):
//   calls to the server (no target, or target ServerPeerID) and broadcasts to Everybody reach our handlers
//   from our session id, as sent by this client. A call addressed to our own session id can only be the
//   server answering us, so its handler sees the server's id as sender (IsFromServer holds). Server-side
//   handlers that check ZNet.IsServer() stay quiet in this role.
using System;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly RpcTable _methods = new RpcTable();

    internal ZRoutedRpc()
    {
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        _methods.Add(name, new[] { typeof(T) }, (sender, a) => f(sender, (T)a[0]));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        _methods.Add(name, new[] { typeof(T), typeof(U) }, (sender, a) => f(sender, (T)a[0], (U)a[1]));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        _methods.Add(name, new[] { typeof(T), typeof(U), typeof(V) },
            (sender, a) => f(sender, (T)a[0], (U)a[1], (V)a[2]));
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        _methods.Add(name, new[] { typeof(T), typeof(U), typeof(V), typeof(B) },
            (sender, a) => f(sender, (T)a[0], (U)a[1], (V)a[2], (B)a[3]));
    }

    // To the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ServerID, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long sender;
        if (targetPeerID == Everybody || targetPeerID == ServerID)
            sender = ZDOMan.GetSessionID();
        else if (IsClient && targetPeerID == ZDOMan.GetSessionID())
            sender = ZNet.ServerPeerID;
        else
            return;
        _methods.Invoke(methodName, sender, parameters);
    }

    private static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

    // The server is ourselves in the server role, the fixed server peer in the client role.
    private static long ServerID => IsClient ? ZNet.ServerPeerID : ZDOMan.GetSessionID();
}
