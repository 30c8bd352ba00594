// Stand-in for Valheim's Character, SEMan and ZSyncAnimation, not the real game: a body that falls
// onto the ground below it, is lifted out from under the terrain, reads the water level at its feet
// and gets wet in it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float StepHeight = 0.5f;
    private const float GroundSlack = 0.05f;
    // A body at rest stays this far above what it stands on, as a physics contact offset keeps it.
    private const float ContactOffset = 0.02f;
    private const float UnderWorldDepth = 1f;
    private const float WetDepth = 0.4f;
    private const float NoLiquid = -10000f;

    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundMask;

    public Transform m_eye;
    public float m_health = 100f;
    // Where the character looks (the host aims it); zero means along its forward.
    public Vector3 m_lookDir;

    protected ZSyncAnimation m_zanim;
    private ZNetView _nview;
    private SEMan _seman;
    private bool _groundContact;
    private float _liquidLevel = NoLiquid;
    private float _fallSpeed;
    private WaterVolume _waterVolume;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        _nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        if (m_zanim == null)
        {
            m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        }
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (!IsOwner())
        {
            return;
        }

        float dt = Time.deltaTime;
        UpdateGround(dt);
        UnderWorldCheck(dt);
        Vector3 feet = transform.position;
        SetLiquidLevel(Floating.GetWaterLevel(feet, ref _waterVolume), LiquidType.Water, _waterVolume);
        if (_liquidLevel - feet.y > WetDepth)
        {
            GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        }
    }

    // Steps onto ground up to StepHeight above the feet and falls onto ground below them.
    private void UpdateGround(float dt)
    {
        if (s_groundMask == 0)
        {
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "vehicle");
        }

        Vector3 pos = transform.position;
        if (!Physics.Raycast(pos + Vector3.up * StepHeight, Vector3.down, out RaycastHit hit, 1000f, s_groundMask))
        {
            _groundContact = false;
            return;
        }

        float ground = hit.point.y + ContactOffset;
        if (pos.y > ground + GroundSlack)
        {
            _fallSpeed += -Physics.gravity.y * dt;
            pos.y = Mathf.Max(ground, pos.y - _fallSpeed * dt);
        }
        else
        {
            pos.y = ground;
        }

        _groundContact = pos.y <= ground + GroundSlack;
        if (_groundContact)
        {
            _fallSpeed = 0f;
        }
        transform.position = pos;
    }

    // A character sunk more than a metre under the terrain surface is put back onto it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderWorldCheck(float dt)
    {
        Vector3 pos = transform.position;
        if (Heightmap.GetHeight(pos, out float height) && pos.y < height - UnderWorldDepth)
        {
            pos.y = height;
            transform.position = pos;
            _fallSpeed = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        _liquidLevel = level;
    }

    public float GetLiquidLevel()
    {
        return _liquidLevel;
    }

    public SEMan GetSEMan()
    {
        return _seman ??= new SEMan();
    }

    public bool IsOwner()
    {
        return _nview == null || !_nview.IsValid() || _nview.IsOwner();
    }

    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule != null ? capsule.radius : 0.5f;
    }

    public bool IsOnGround()
    {
        return _groundContact;
    }

    public Vector3 GetEyePoint()
    {
        return m_eye.position;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir.sqrMagnitude > 0.0001f ? m_lookDir.normalized : transform.forward;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    // The stand-in has no dodge, teleport, knock-back, stagger or emote states.
    public bool InDodge()
    {
        return false;
    }

    public bool IsTeleporting()
    {
        return false;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public bool IsStaggering()
    {
        return false;
    }

    public bool InMinorAction()
    {
        return false;
    }
}

// Status effects by name hash, each lasting a fixed time after it was last (re)applied.
public class SEMan
{
    private const float Duration = 60f;

    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly Dictionary<int, float> _started = new Dictionary<int, float>();

    public void AddStatusEffect(int nameHash, bool resetTime = false)
    {
        if (resetTime || !HaveStatusEffect(nameHash))
        {
            _started[nameHash] = Time.time;
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return _started.TryGetValue(nameHash, out float start) && Time.time - start < Duration;
    }
}

// Animation triggers are only remembered (nothing is animated here).
public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;

    public void SetTrigger(string name)
    {
        m_lastTrigger = name;
    }
}
