// Stand-in for Unity's Camera, not the real UnityEngine: holds its projection values (settable by the host, including pixel size) and the command buffers attached to it.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        [System.NonSerialized] private readonly List<(CameraEvent evt, CommandBuffer buffer)> _buffers = new List<(CameraEvent, CommandBuffer)>();

        public float nearClipPlane { get; set; } = 0.3f;

        public float fieldOfView { get; set; } = 60f;

        public float aspect { get; set; } = 16f / 9f;

        public int pixelWidth { get; set; } = 1920;

        public int pixelHeight { get; set; } = 1080;

        public DepthTextureMode depthTextureMode { get; set; }

        // The first enabled camera on an active object (Unity picks the one tagged MainCamera).
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (camera.enabled)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            _buffers.Add((evt, buffer));
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            _buffers.Remove((evt, buffer));
        }
    }
}
