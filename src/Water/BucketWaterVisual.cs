using UnityEngine;

namespace Terraform.Patches
{
    /// <summary>
    /// Shows or hides a bucket model's water surface: a dropped item reads its own data,
    /// an equipped model follows the holder's published water state.
    /// </summary>
    internal sealed class BucketWaterVisual : MonoBehaviour
    {
        public Renderer Water;

        private ZNetView _holder;

        private void Start()
        {
            // A dropped item answers from its own data once.
            ItemDrop droppedItem = GetComponentInParent<ItemDrop>();
            if (droppedItem != null)
            {
                Water.enabled = WaterBucket.HasWater(droppedItem.m_itemData);
                enabled = false;
                return;
            }

            // An equipped model follows the character that carries it.
            Character character = GetComponentInParent<Character>();
            _holder = character != null ? character.GetComponent<ZNetView>() : null;
            if (_holder == null)
            {
                enabled = false;
            }
        }

        private void Update()
        {
            if (!_holder.IsValid())
            {
                return;
            }

            bool full = WaterBucket.HeldBucketHasWater(_holder.GetZDO());
            if (Water.enabled != full)
            {
                Water.enabled = full;
            }
        }
    }
}
