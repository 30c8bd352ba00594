// Stand-in for the RPC method tables inside Valheim's ZNetView and ZRoutedRpc, not the real game: handlers
// by name hash; a call packs its arguments into a ZPackage and the handler's parameter types read them back.
using System;
using System.Collections.Generic;
using System.IO;

internal sealed class RpcTable
{
    private readonly Dictionary<int, (Type[] Types, Action<long, object[]> Call)> _methods =
        new Dictionary<int, (Type[], Action<long, object[]>)>();

    public void Add(string name, Type[] types, Action<long, object[]> call)
    {
        _methods[name.GetStableHashCode()] = (types, call);
    }

    // Calls for names nobody registered are ignored; arguments that don't fit the handler throw.
    public void Invoke(string name, long sender, object[] args)
    {
        if (!_methods.TryGetValue(name.GetStableHashCode(), out var method)) return;
        var sent = new ZPackage();
        foreach (object arg in args) sent.WriteObject(arg);

        var received = new ZPackage(sent.GetArray());
        var values = new object[method.Types.Length];
        try
        {
            for (int i = 0; i < values.Length; i++) values[i] = received.ReadObject(method.Types[i]);
        }
        catch (EndOfStreamException)
        {
            throw new ArgumentException($"RPC {name}: fewer arguments than the handler reads");
        }
        if (!received.AtEnd) throw new ArgumentException($"RPC {name}: more arguments than the handler reads");
        method.Call(sender, values);
    }
}
