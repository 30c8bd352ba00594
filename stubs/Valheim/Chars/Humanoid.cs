// Stand-in for Valheim's Humanoid, Attack, HitData, IDestructible, Skills and EffectList, not the real
// game: a character with an inventory and a right-hand item whose attack is one melee ray from the
// eye that damages what it hits or, on terrain and pieces, spawns the attack's terrain prefab.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    private const float AttackTime = 0.5f;

    private Inventory _inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;
    private Attack m_currentAttack;
    private float _attackEnd;
    private GameObject _rightItemModel;

    public Inventory GetInventory()
    {
        return _inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    // Holds the item in the right hand; its prefab's "attach" model is carried along.
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        if (_rightItemModel != null)
        {
            Destroy(_rightItemModel);
        }

        Transform attach = item?.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach != null)
        {
            _rightItemModel = Instantiate(attach.gameObject, transform);
            _rightItemModel.transform.localPosition = new Vector3(0.35f, 1.1f, 0.3f);
        }
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || IsDead() || weapon == null || weapon.m_shared.m_attack == null)
        {
            return false;
        }

        // Both attack buttons swing the weapon's one attack here.
        m_currentAttack = weapon.m_shared.m_attack.Clone();
        _attackEnd = Time.time + AttackTime;
        m_currentAttack.DoMeleeAttack(this, weapon);
        return true;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_currentAttack != null && Time.time >= _attackEnd)
        {
            m_currentAttack = null;
        }
    }
}

[Serializable]
public class Attack
{
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private static int s_hitMask;

    public float m_attackRange = 3f;
    public EffectList m_hitTerrainEffect = new EffectList();
    public GameObject m_spawnOnHitTerrain;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    // The nearest thing on the eye ray that is not the attacker's own body takes the hit.
    public void DoMeleeAttack(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (s_hitMask == 0)
        {
            s_hitMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "character");
        }

        Vector3 origin = character.GetEyePoint();
        Vector3 dir = character.GetLookDir();
        int count = Physics.RaycastNonAlloc(origin, dir, s_hits, m_attackRange, s_hitMask);
        int best = -1;
        for (int i = 0; i < count; i++)
        {
            if (s_hits[i].collider.GetComponentInParent<Character>() != character
                && (best < 0 || s_hits[i].distance < s_hits[best].distance))
            {
                best = i;
            }
        }
        if (best < 0)
        {
            return;
        }

        RaycastHit hit = s_hits[best];
        IDestructible destructible = hit.collider.GetComponentInParent<IDestructible>();
        if (destructible != null)
        {
            var hitData = new HitData { m_point = hit.point, m_dir = dir, m_skill = weapon.m_shared.m_skillType };
            hitData.SetAttacker(character);
            destructible.Damage(hitData);
            return;
        }

        int layer = hit.collider.gameObject.layer;
        if (layer == LayerMask.NameToLayer("terrain") || layer == LayerMask.NameToLayer("piece"))
        {
            Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
            weapon.m_shared.m_hitTerrainEffect.Create(hit.point, rot);
            m_hitTerrainEffect.Create(hit.point, rot);
            SpawnOnHitTerrain(hit.point, character, weapon);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, Character character, ItemDrop.ItemData weapon)
    {
        GameObject prefab = weapon.m_shared.m_attack?.m_spawnOnHitTerrain;
        return prefab != null ? UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity) : null;
    }
}

/// <summary>
/// Carries only the hit point, direction, skill and attacker, whereas Valheim's HitData also holds
/// the damage amounts, push force and more, so a target hit here learns nothing of how hard it was
/// struck.
/// </summary>
public class HitData
{
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;

    private Character _attacker;

    public void SetAttacker(Character attacker)
    {
        _attacker = attacker;
    }

    public Character GetAttacker()
    {
        return _attacker;
    }
}

public interface IDestructible
{
    void Damage(HitData hit);

    DestructibleType GetDestructibleType();
}

public enum DestructibleType
{
    Default
}

public class Skills
{
    public enum SkillType
    {
        None,
        Pickaxes
    }
}

// Effects are prefabs instantiated where something happened.
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        var created = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < m_effectPrefabs.Length; i++)
        {
            GameObject prefab = m_effectPrefabs[i]?.m_prefab;
            if (prefab != null)
            {
                created[i] = UnityEngine.Object.Instantiate(prefab, basePos, baseRot, baseParent);
            }
        }
        return created;
    }
}
