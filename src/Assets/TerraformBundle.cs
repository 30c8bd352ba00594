/*
 * Loads an asset bundle embedded as a manifest resource in the executing assembly and hands out
 * typed assets by name. The bundle is read lazily on the first Load call. That read runs at most
 * once, because the attempted flag is set before anything can fail. A missing resource or a failed
 * load therefore leaves the bundle null, and every later Load returns null without retrying.
 * Failures are logged rather than thrown.
 */
using System.Reflection;
using UnityEngine;

namespace Terraform.Assets
{
    public static class TerraformBundle
    {
        // The bundle ships embedded in the DLL.
        private const string EmbeddedResourceName = "Terraform.Resources.terraform";
        private static AssetBundle _bundle;
        /// <summary>
        /// Kept apart from _bundle because a null bundle alone cannot tell "not tried yet" from
        /// "tried and failed".
        /// </summary>
        private static bool _loadAttempted;

        public static T Load<T>(string name) where T : Object
        {
            if (!_loadAttempted) TryLoad();
            if (_bundle == null) return null;

            T asset = _bundle.LoadAsset<T>(name);
            if (asset == null)
                TerraformPlugin.Log.LogError($"[bundle] {typeof(T).Name} '{name}' not found in bundle");
            return asset;
        }

        private static byte[] ReadResource(string resourceName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;

                // The whole resource is read into one array sized from the stream length.
                var bytes = new byte[stream.Length];
                int read = 0;
                // Stream.Read may return fewer bytes than asked, so it loops until the array is
                // full or the stream ends. On an early end, the unread tail stays zero.
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return bytes;
            }
        }

        private static void TryLoad()
        {
            _loadAttempted = true;
            try
            {
                byte[] bytes = ReadResource(EmbeddedResourceName);
                if (bytes == null)
                {
                    TerraformPlugin.Log.LogError($"[bundle] embedded resource '{EmbeddedResourceName}' not found - rebuild bundle in Unity then rebuild DLL");
                    return;
                }

                _bundle = AssetBundle.LoadFromMemory(bytes);
                if (_bundle == null)
                {
                    TerraformPlugin.Log.LogError("[bundle] AssetBundle.LoadFromMemory returned null");
                    return;
                }

                TerraformPlugin.Log.LogInfo($"[bundle] loaded embedded bundle ({bytes.Length:N0} bytes)");
            }
            catch (System.Exception ex)
            {
                TerraformPlugin.Log.LogError($"[bundle] load failed: {ex.Message}");
            }
        }
    }
}
