// Stand-in for Valheim's Utils, not the real game: gzip compression, the main camera and prefab names.
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public static byte[] Compress(byte[] inputArray)
    {
        using (var output = new MemoryStream())
        {
            using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
            {
                gzip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (var gzip = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress))
        using (var output = new MemoryStream())
        {
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    // The game camera's own camera when there is one, else the camera tagged MainCamera.
    public static Camera GetMainCamera()
    {
        Camera camera = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
        return camera != null ? camera : Camera.main;
    }

    // An instance's name is its prefab's name plus "(Clone)".
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}
