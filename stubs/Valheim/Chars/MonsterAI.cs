// Stand-in for Valheim's BaseAI and MonsterAI, not the real game: a creature that targets the nearest
// player in view, counts as alerted while it has one, and asks Pathfinding for a path to it each
// second (it does not walk the path).
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    private const float RepathInterval = 1f;

    [SerializeField]
    private Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    private List<Vector3> m_path = new List<Vector3>();
    private bool m_lastFindPathResult;
    protected bool _alerted;
    private float _nextPathTime;

    public bool IsAlerted()
    {
        return _alerted;
    }

    protected void FindPath(Vector3 target)
    {
        if (Pathfinding.instance == null || Time.time < _nextPathTime)
        {
            return;
        }

        _nextPathTime = Time.time + RepathInterval;
        m_lastFindPathResult = Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType, false, true, false);
    }
}

public class MonsterAI : BaseAI
{
    public float m_viewRange = 30f;

    private Character m_targetCreature;

    private void Update()
    {
        m_targetCreature = null;
        float best = m_viewRange * m_viewRange;
        foreach (Character character in Character.GetAllCharacters())
        {
            float sqrDistance = (character.transform.position - transform.position).sqrMagnitude;
            if (character is Player && !character.IsDead() && sqrDistance <= best)
            {
                best = sqrDistance;
                m_targetCreature = character;
            }
        }

        _alerted = m_targetCreature != null;
        if (_alerted)
        {
            FindPath(m_targetCreature.transform.position);
        }
    }
}
