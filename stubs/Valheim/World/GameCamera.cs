// Stand-in for Valheim's GameCamera, not the real game: each frame puts the camera m_distance behind the
// local player's eye along the view the host set, and picks its near clip plane.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_nearClipPlaneMin = 0.02f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_raycastWidth = 0.35f;
    public LayerMask m_blockCameraMask;

    private Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
        if (m_blockCameraMask.value == 0) m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        if (Player.m_localPlayer == null) return;
        Vector3 position = GetOffsetedEyePos();
        transform.position = position;
        m_camera.nearClipPlane = m_nearClipPlaneMax;
        UpdateNearClipping(position);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetOffsetedEyePos()
    {
        return Player.m_localPlayer.m_eye.position - transform.forward * m_distance;
    }

    // Geometry within the largest near plane of the camera brings the plane in to its minimum.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNearClipping(Vector3 camPos)
    {
        if (Physics.CheckSphere(camPos, m_nearClipPlaneMax, m_blockCameraMask)) m_camera.nearClipPlane = m_nearClipPlaneMin;
    }
}
