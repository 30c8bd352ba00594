using Terraform.Configs;
using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Player-only gripped-hanging pose for the shared pail model.
    /// </summary>
    internal sealed class BucketHangingHold : MonoBehaviour
    {
        public Vector3 Rim;

        private const float GripDrop = 0.04f;
        private Transform _hand;
        private Transform _body;

        private void Start()
        {
            // A dropped item copy and an unparented model keep their own pose.
            if (GetComponentInParent<ItemDrop>() != null || transform.parent == null)
            {
                enabled = false;
                return;
            }

            _hand = transform.parent;

            Character owner = GetComponentInParent<Character>();
            _body = owner != null ? owner.transform : transform.root;
        }

        private void LateUpdate()
        {
            // Yaw only: the body's facing projected onto the horizontal plane; the rim
            // hangs slightly below the hand.
            Vector3 forward = Vector3.ProjectOnPlane(_body.forward, Vector3.up);
            Quaternion rotation = forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward, Vector3.up) : Quaternion.identity;
            transform.SetPositionAndRotation(_hand.position + Vector3.down * GripDrop - rotation * Rim, rotation);
        }
    }
}
