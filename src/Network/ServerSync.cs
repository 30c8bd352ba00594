using System;
using Terraform.Configs;

namespace Terraform.Network
{
    // Whether the server runs Terraform, and the server's digging settings. A server (a single-player host included)
    // answers from its own config. A client knows nothing until the server answers its hello with a matching
    // version; until then it falls back to its own config and digging stays off.
    public static class ServerSync
    {
        private const string HelloRpc = "tfm_SyncHello";
        private const string SettingsRpc = "tfm_SyncSettings";

        private static ZRoutedRpc _registeredOn;
        private static bool _helloSent;
        private static bool _heard;
        private static float _serverBrushSize;
        private static float _serverStonePerCubicMeter;

        public static bool ServerRunsTerraform
        {
            get
            {
                EnsureRegistered();
                return IsServer || _heard;
            }
        }

        public static float BrushSize
        {
            get
            {
                EnsureRegistered();
                return !IsServer && _heard ? _serverBrushSize : ModConfig.BrushSize.Value;
            }
        }

        public static float StonePerCubicMeter
        {
            get
            {
                EnsureRegistered();
                return !IsServer && _heard ? _serverStonePerCubicMeter : ModConfig.StonePerCubicMeter.Value;
            }
        }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // Runs before the plug-in's log exists, so it only subscribes. Removing first keeps a second Init from
        // pushing twice.
        public static void Init()
        {
            ModConfig.BrushSize.SettingChanged -= OnSettingChanged;
            ModConfig.BrushSize.SettingChanged += OnSettingChanged;
            ModConfig.StonePerCubicMeter.SettingChanged -= OnSettingChanged;
            ModConfig.StonePerCubicMeter.SettingChanged += OnSettingChanged;
        }

        // Registers on the current routed RPC instance; a new instance is a new session, so what the last server said
        // no longer holds. The hello waits until a client has a server peer to send it to. TerraformManager calls this
        // every frame, so a dedicated server, where nothing reads the getters, still answers hellos.
        public static void EnsureRegistered()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            if (!ReferenceEquals(routed, _registeredOn))
            {
                _registeredOn = routed;
                _helloSent = false;
                _heard = false;
                routed.Register<string>(HelloRpc, RPC_Hello);
                routed.Register<string, float, float>(SettingsRpc, RPC_Settings);
            }

            if (_helloSent || IsServer || ZNet.instance == null || ZNet.instance.GetServerPeer() == null) return;
            _helloSent = true;
            routed.InvokeRoutedRPC(HelloRpc, TerraformPlugin.Version);
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            if (!IsServer) return;
            EnsureRegistered();
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, SettingsRpc,
                TerraformPlugin.Version, ModConfig.BrushSize.Value, ModConfig.StonePerCubicMeter.Value);
        }

        private static void RPC_Hello(long sender, string clientVersion)
        {
            if (!IsServer) return;
            if (clientVersion != TerraformPlugin.Version)
                TerraformPlugin.Log.LogWarning($"[sync] peer {sender} runs Terraform {clientVersion}, the server {TerraformPlugin.Version}: it will not dig.");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, SettingsRpc,
                TerraformPlugin.Version, ModConfig.BrushSize.Value, ModConfig.StonePerCubicMeter.Value);
        }

        private static void RPC_Settings(long sender, string serverVersion, float brushSize, float stonePerCubicMeter)
        {
            if (IsServer || ZNet.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid) return;

            if (serverVersion != TerraformPlugin.Version)
            {
                _heard = false;
                TerraformPlugin.Log.LogWarning($"[sync] the server runs Terraform {serverVersion}, this client {TerraformPlugin.Version}: its settings are ignored.");
                return;
            }

            _heard = true;
            _serverBrushSize = brushSize;
            _serverStonePerCubicMeter = stonePerCubicMeter;
            TerraformPlugin.Log.LogInfo($"[sync] server runs Terraform: brush {brushSize}, stone {stonePerCubicMeter}/m3");
        }
    }
}
