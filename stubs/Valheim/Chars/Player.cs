// Stand-in for Valheim's Player, not the real game: the local player, its custom data, messages,
// a plain craft from the inventory, and build placement: a ghost of the selected piece follows the
// camera's aim on terrain and pieces, and PlacePiece builds the piece there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    private const float PlaceRayDistance = 50f;

    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private GameObject _buildPiece;
    private GameObject m_placementGhost;
    private GameObject _ghostPrefab;
    private GameObject _ghostHolder;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
        if (_ghostHolder != null)
        {
            Destroy(_ghostHolder);
        }
    }

    private void Update()
    {
        if (m_localPlayer == this)
        {
            UpdatePlacementGhost(false);
        }
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    // Takes the recipe's resources from the inventory and adds its item (no station check here).
    public bool Craft(Recipe recipe)
    {
        Inventory inventory = GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirements for " + recipe.m_item.m_itemData.m_shared.m_name);
                return false;
            }
        }

        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        }
        inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        Message(MessageHud.MessageType.TopLeft, "Crafted " + recipe.m_item.m_itemData.m_shared.m_name);
        return true;
    }

    // The build piece whose ghost follows the aim; null ends placing.
    public void SetSelectedPiece(GameObject piecePrefab)
    {
        _buildPiece = piecePrefab;
    }

    // Builds the selected piece where its ghost stands; the copy is live, so its TerrainOp runs.
    public GameObject PlacePiece()
    {
        UpdatePlacementGhost(false);
        if (m_placementGhost == null || !m_placementGhost.activeSelf)
        {
            return null;
        }

        Transform ghost = m_placementGhost.transform;
        return Instantiate(_buildPiece, ghost.position, ghost.rotation);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (_buildPiece == null)
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
                m_placementGhost = null;
            }
            return;
        }

        if (m_placementGhost == null || _ghostPrefab != _buildPiece)
        {
            if (m_placementGhost != null)
            {
                Destroy(m_placementGhost);
            }
            // The ghost lives under an inactive holder: a copy that never wakes, so no TerrainOp runs.
            if (_ghostHolder == null)
            {
                _ghostHolder = new GameObject("PlacementGhostHolder");
                _ghostHolder.SetActive(false);
            }
            m_placementGhost = Instantiate(_buildPiece, _ghostHolder.transform);
            _ghostPrefab = _buildPiece;
        }

        if (PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, false))
        {
            m_placementGhost.SetActive(true);
            m_placementGhost.transform.SetPositionAndRotation(point, Quaternion.identity);
        }
        else
        {
            m_placementGhost.SetActive(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (GameCamera.instance == null)
        {
            return false;
        }

        int mask = water ? LayerMask.GetMask("terrain", "piece", "Water") : LayerMask.GetMask("terrain", "piece");
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, PlaceRayDistance, mask))
        {
            return false;
        }

        point = hit.point;
        normal = hit.normal;
        piece = hit.collider.GetComponentInParent<Piece>();
        heightmap = hit.collider.GetComponent<Heightmap>();
        if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Water"))
        {
            waterSurface = hit.collider;
        }
        return true;
    }
}
