/*
 * Carries out digging, raising and smoothing on voxel terrain chunks, takes over parts of vanilla
 * terrain ops, and keeps the underground paint that goes with them. Player-driven calls first pass
 * CanDigAt and need a heightmap at the point; they then build a DigRecord for Dig. Dig visits
 * every chunk the footprint overlaps: it appends the record to that chunk's history, carves by
 * mode, rebuilds the mesh and submits the change, then finishes with water, navigation and stone
 * settling. Vanilla ops are split in two: BeginTerrainOp runs before the vanilla body and may
 * clear its flags, returning a TerrainOpVoxelPass that FinishTerrainOp runs afterwards.
 * Underground paint is stored per chunk as lattice index to strength in _undergroundPaved and
 * drawn into one texture per height band.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Terraform;
using Terraform.Network;
using Debug = UnityEngine.Debug;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        /// <summary>
        /// Shared gate for every player or op edit: digging must be available, the ward check over
        /// the brush size must pass, and the point must not lie in a no-build location. The checks
        /// run in that order and stop at the first failure.
        /// </summary>
        private bool CanDigAt(Vector3 worldPos)
        {
            if (DiggingUnavailable())
            {
                return false;
            }

            if (!PrivateArea.CheckAccess(worldPos, ServerSync.BrushSize, true, false))
            {
                return false;
            }

            return !Location.IsInsideNoBuildLocation(worldPos);
        }

        /// <summary>
        /// Raises voxel ground at the given point.
        /// </summary>
        public bool PerformRaiseAt(Vector3 worldPos)
        {
            // Uses straight up as the normal, so the mound grows vertically rather than along a
            // hit surface.
            return PerformRaiseAt(worldPos, Vector3.up);
        }

        /// <summary>
        /// Raycast form: the hit normal tilts the raise to the surface that was struck.
        /// </summary>
        private void PerformRaiseAt(RaycastHit hit)
        {
            PerformRaiseAt(hit.point, hit.normal);
        }

        private bool PerformRaiseAt(Vector3 worldPos, Vector3 surfaceNormal)
        {
            // Default brush is half the synced brush size with no extra height, so a brush size of
            // 4 raises with radius 2.
            return PerformRaiseAt(worldPos, surfaceNormal, ServerSync.BrushSize * 0.5f, 0f);
        }

        /// <summary>
        /// Returns false without changing anything when CanDigAt fails or no heightmap covers the
        /// point; true means a DigRecord was applied. The lift radius is radius times
        /// OuterRadiusMultiplier, the same outer footprint Dig uses to select chunks.
        /// </summary>
        private bool PerformRaiseAt(Vector3 worldPos, Vector3 surfaceNormal, float radius, float height)
        {
            if (!CanDigAt(worldPos))
            {
                return false;
            }

            if (Heightmap.FindHeightmap(worldPos) == null)
            {
                return false;
            }

            Dig(new DigRecord
            {
                WorldPos = worldPos,
                Normal = surfaceNormal.normalized,
                Radius = radius,
                Mode = DigMode.Raise,
                Height = height
            });
            // The new solid can enclose characters standing there, so lift them out.
            LiftCharactersOutOfRaise(worldPos, radius * OuterRadiusMultiplier);

            // Debug grids and chunk walls are rebuilt only while the debug view is on, so they
            // show the new shape.
            if (_showDebugGrid)
            {
                RefreshDebugGrids();
                RefreshDebugChunkWalls();
            }

            return true;
        }

        /// <summary>
        /// Move any owned character whose feet or hull ended up inside the grown
        /// solid up to the first walkable surface above it. Only owners: a monster
        /// or another player is that client's own to move.
        /// </summary>
        private void LiftCharactersOutOfRaise(Vector3 center, float footprintRadius)
        {
            // Each character that is not owned here, or is null, is skipped.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !character.IsOwner())
                {
                    continue;
                }

                Vector3 position = character.transform.position;
                // A character counts as inside when its centre is within the footprint plus its
                // own radius. Example: footprint 3 and character radius 0.5 select anyone whose
                // centre is within 3.5 m horizontally, at any height.
                if (HorizontalDistance(position, center) > footprintRadius + character.GetRadius())
                {
                    continue;
                }

                // When no air is found within RaiseLiftMaxRise the character stays where it is.
                if (!TryFindAirAbove(position, RaiseLiftMaxRise, out float airY))
                {
                    continue;
                }

                // X and Z are kept; only the height changes, set RaiseLiftClearance above the air
                // level found.
                Vector3 lifted = new Vector3(position.x, airY + RaiseLiftClearance, position.z);
                character.transform.position = lifted;
                // The rigidbody position is set as well, so the physics body matches the moved
                // transform.
                Rigidbody body = character.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = lifted;
                }
            }
        }

        /// <summary>
        /// Digs at the given point: a surface crater, an underground tunnel, or a
        /// deepened opening when the point touches an existing crater.
        /// </summary>
        public bool PerformDigAt(Vector3 worldPos)
        {
            // No collider is passed, so the building-piece adjustment in the full overload never
            // applies here.
            return PerformDigAt(worldPos, null);
        }

        private void PerformDigAt(RaycastHit hit)
        {
            PerformDigAt(hit.point, hit.collider);
        }

        /// <summary>
        /// Picks one of three carving modes, in order of priority: touching an existing crater
        /// deepens it; otherwise a point more than 0.5 m below the surface height starts a tunnel;
        /// otherwise it is a surface crater. Example: surface at 10, hit at 9.4 gives a tunnel (9.4
        /// &lt; 9.5), hit at 9.6 gives a surface crater. Returns false on the same gates as a
        /// raise.
        /// </summary>
        private bool PerformDigAt(Vector3 worldPos, Collider hitCollider)
        {
            if (!CanDigAt(worldPos)) return false;

            if (Heightmap.FindHeightmap(worldPos) == null)
            {
                return false;
            }

            // Dig radius is the full brush size, twice the default raise radius.
            float radius = ServerSync.BrushSize;
            OriginalHeight(worldPos, out float y);
            float surfaceY = SurfaceHeight(worldPos, y);
            DigMode mode;
            if (DigTouchesCrater(worldPos, radius))
            {
                mode = DigMode.OpenHoleDeepen;
            }
            else if (worldPos.y < surfaceY - 0.5f)
            {
                mode = DigMode.UndergroundTunnel;
            }
            else
            {
                mode = DigMode.Surface;
            }
            Vector3 digPos = worldPos;
            // A surface dig that hit a building piece is placed at the terrain surface height.
            if (mode == DigMode.Surface &&
                hitCollider != null &&
                hitCollider.gameObject.layer == LayerMask.NameToLayer("piece"))
            {
                digPos.y = surfaceY;
            }
            Dig(digPos, radius, mode);

            if (_showDebugGrid)
            {
                RefreshDebugGrids();
                RefreshDebugChunkWalls();
            }

            return true;
        }

        /// <summary>
        /// Smooths at the hit X and Z but at the local player's height, so the flattening plane
        /// follows where the player stands, not the hit point. Returns false when there is no local
        /// player as well as on the usual gates.
        /// </summary>
        public bool PerformSmoothAt(Vector3 worldPos)
        {
            if (!CanDigAt(worldPos)) return false;

            if (Heightmap.FindHeightmap(worldPos) == null)
            {
                return false;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            Vector3 digPos = new Vector3(worldPos.x, player.transform.position.y, worldPos.z);
            // Uses the fixed SmoothRadius, not the synced brush size.
            Dig(digPos, SmoothRadius, DigMode.Smooth);

            if (_showDebugGrid)
            {
                RefreshDebugGrids();
                RefreshDebugChunkWalls();
            }

            return true;
        }

        private void PerformSmoothAt(RaycastHit hit)
        {
            PerformSmoothAt(hit.point);
        }

        /// <summary>
        /// A vanilla terrain op that raises ground by a positive delta.
        /// </summary>
        public static bool IsVoxelRaise(TerrainOp.Settings settings)
        {
            // Both the raise flag and a delta above zero are needed; a raise op with delta 0 stays
            // with vanilla.
            return settings.m_raise && settings.m_raiseDelta > 0f;
        }

        /// <summary>
        /// Stores the last placement hit for later ops. Only ops whose X and Z fall within
        /// PlacementSurfaceMatchXZ of this point use it.
        /// </summary>
        public void RecordPlacementSurface(Vector3 point, Vector3 normal)
        {
            _placementSurfacePoint = point;
            _placementSurfaceNormal = normal;
            _hasPlacementSurface = true;
        }

        /// <summary>
        /// Called before the vanilla terrain op is applied. Raises are done on the
        /// voxel ground right away; level and smooth work is handed back as a pass
        /// for <see cref="FinishTerrainOp"/>, and its flags are cleared so the
        /// vanilla body skips it.
        /// </summary>
        public TerrainOpVoxelPass BeginTerrainOp(Vector3 opPos, TerrainOp.Settings settings)
        {
            // Returns the default pass (Level and Smooth false) and clears nothing, so vanilla
            // runs the op unchanged.
            if (DiggingUnavailable())
            {
                return default(TerrainOpVoxelPass);
            }

            if (IsVoxelRaise(settings))
            {
                // The window check covers radius plus delta, the reach of the grown mound. If it
                // fails, m_raise stays set and vanilla performs the raise.
                if (OpFitsVerticalWindow(opPos, settings.m_raiseRadius + settings.m_raiseDelta))
                {
                    RaiseFromTerrainOp(opPos, settings);
                    settings.m_raise = false;
                }
                else
                {
                    DebugLog("[route] window: raise left to vanilla");
                }
            }

            // Height ops on a recorded placement surface are aligned to that surface.
            bool hasPlacementSurface = TryGetSurfaceAlignedPlacement(
                opPos, out Vector3 surfacePoint, out Vector3 surfaceNormal);
            // A surface-aligned op outside the vertical window leaves every flag set, including
            // paint, so vanilla does all of it.
            if (hasPlacementSurface && !OpFitsVerticalWindow(surfacePoint, HeightOpRadius(settings)))
            {
                DebugLog("[route] window: surface-aligned op left to vanilla");
                return default(TerrainOpVoxelPass);
            }
            if (hasPlacementSurface)
            {
                return BeginSurfaceAlignedOp(settings, surfacePoint, surfaceNormal);
            }

            // Paint under a terrain ceiling goes onto the underground voxel surfaces.
            if (settings.m_paintCleared && IsUnderTerrainCeiling(opPos))
            {
                // Paint runs here, before the level/smooth check, so a paint-only op under a
                // ceiling is still handled. Clearing m_paintCleared stops vanilla from also
                // painting the terrain above.
                PaintUnderground(opPos, settings.m_paintRadius, settings.m_paintType);
                settings.m_paintCleared = false;
            }

            if (!settings.m_level && !settings.m_smooth)
            {
                return default(TerrainOpVoxelPass);
            }

            Vector3 target = LevelTarget(opPos, settings);
            // HeightOpRadius must be read before the flags are cleared below; afterwards it would
            // always give 0.
            if (!OpFitsVerticalWindow(target, HeightOpRadius(settings)))
            {
                DebugLog("[route] window: level / smooth left to vanilla");
                return default(TerrainOpVoxelPass);
            }

            // The pass copies which of level and smooth were requested; the flags are then cleared
            // on settings so the vanilla body skips them while FinishTerrainOp still knows what to
            // do.
            TerrainOpVoxelPass pass = new TerrainOpVoxelPass
            {
                Level = settings.m_level,
                Smooth = settings.m_smooth,
                Target = target,
                SurfaceNormal = Vector3.up
            };
            settings.m_level = false;
            settings.m_smooth = false;

            return pass;
        }

        /// <summary>
        /// Largest radius among the enabled height ops, or 0 when neither is on. Example: level
        /// radius 4 with smooth off gives 4.
        /// </summary>
        private static float HeightOpRadius(TerrainOp.Settings settings)
        {
            return Mathf.Max(
                settings.m_level ? settings.m_levelRadius : 0f,
                settings.m_smooth ? settings.m_smoothRadius : 0f);
        }

        /// <summary>
        /// Unlike the ordinary path, this also clears paint unconditionally, so a surface-aligned
        /// op never paints; the pass targets the recorded point and normal instead of the op
        /// position and straight up.
        /// </summary>
        private static TerrainOpVoxelPass BeginSurfaceAlignedOp(
            TerrainOp.Settings settings, Vector3 point, Vector3 normal)
        {
            TerrainOpVoxelPass pass = new TerrainOpVoxelPass
            {
                Level = settings.m_level,
                Smooth = settings.m_smooth,
                Target = point,
                SurfaceNormal = normal
            };
            settings.m_level = false;
            settings.m_smooth = false;
            settings.m_paintCleared = false;
            return pass;
        }

        /// <summary>
        /// Runs the level / smooth work taken from the vanilla op on the voxel ground.
        /// </summary>
        public void FinishTerrainOp(TerrainOp.Settings settings, TerrainOpVoxelPass pass)
        {
            // A default pass does nothing here apart from the debug refresh. Level and smooth are
            // separate digs, level first, so when both are set smoothing works on the levelled
            // shape.
            if (pass.Level)
            {
                // Level uses the full DigRecord form so m_square reaches the carve; the normal is
                // used as stored in the pass.
                Dig(new DigRecord
                {
                    WorldPos = pass.Target,
                    Normal = pass.SurfaceNormal,
                    Radius = settings.m_levelRadius,
                    Mode = DigMode.Level,
                    Square = settings.m_square
                });
            }

            if (pass.Smooth)
            {
                Dig(pass.Target, settings.m_smoothRadius, DigMode.Smooth, pass.SurfaceNormal);
            }

            if (_showDebugGrid)
            {
                RefreshDebugGrids();
                RefreshDebugChunkWalls();
            }
        }

        /// <summary>
        /// Raises the target by the op's level offset. Example: op at y 10 with offset 0.5 levels
        /// to 10.5.
        /// </summary>
        private static Vector3 LevelTarget(Vector3 opPos, TerrainOp.Settings settings)
        {
            return opPos + Vector3.up * settings.m_levelOffset;
        }

        /// <summary>
        /// Only the horizontal distance is compared and it must be strictly below the threshold;
        /// height differences are ignored.
        /// </summary>
        private bool PlacementSurfaceMatches(Vector3 opPos)
        {
            return _hasPlacementSurface && HorizontalDistance(_placementSurfacePoint, opPos) < PlacementSurfaceMatchXZ;
        }

        /// <summary>
        /// Recorded surface for the current op position, if one was
        /// recorded for exactly this spot.
        /// </summary>
        public bool TryGetPlacementSurface(Vector3 opPos, out Vector3 point, out Vector3 normal)
        {
            // The outputs are filled even when the result is false, so callers must check the
            // return value before using them.
            point = _placementSurfacePoint;
            normal = _placementSurfaceNormal;
            return PlacementSurfaceMatches(opPos);
        }

        /// <summary>
        /// Recorded placement surface at this position whose normal is mostly horizontal.
        /// </summary>
        public bool TryGetSurfaceAlignedPlacement(
            Vector3 opPos, out Vector3 point, out Vector3 normal)
        {
            // Normal Y below GroundOpNormalMinY picks steep surfaces; flatter hits fall through to
            // the ordinary terrain path.
            return TryGetPlacementSurface(opPos, out point, out normal)
                && normal.y < GroundOpNormalMinY;
        }

        /// <summary>
        /// Grows voxel ground for a hoe raise op, on the recorded placement surface
        /// when there is one, otherwise on the terrain surface.
        /// </summary>
        private void RaiseFromTerrainOp(Vector3 opPos, TerrainOp.Settings settings)
        {
            // Falls back to the op position. When the original terrain height is known, Y is moved
            // onto SurfaceHeight; otherwise the op's own height is used.
            Vector3 point = opPos;
            Vector3 normal = Vector3.up;
            if (PlacementSurfaceMatches(opPos))
            {
                point = _placementSurfacePoint;
                normal = _placementSurfaceNormal;
            }
            else if (OriginalHeight(opPos, out float terrainHeight))
            {
                point.y = SurfaceHeight(opPos, terrainHeight);
            }
            if (VerboseLogs)
            {
                DebugLog(string.Format("[hoe-raise] radius={0:F2} delta={1:F2} power={2:F2}",
                    settings.m_raiseRadius, settings.m_raiseDelta, settings.m_raisePower));
            }
            // Dig and PerformRaiseAt widen the radius by OuterRadiusMultiplier, so dividing by it
            // here makes the outer footprint equal m_raiseRadius times HoeRaiseRadiusScale.
            PerformRaiseAt(
                point,
                normal,
                settings.m_raiseRadius * HoeRaiseRadiusScale / OuterRadiusMultiplier,
                settings.m_raiseDelta * HoeRaiseHeightScale);
        }

        /// <summary>
        /// Distance in the XZ plane only. Example: points 3 m apart in X and 4 m in Z are 5 apart
        /// whatever their heights.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// True when the point lies more than a metre below the terrain and
        /// terrain or voxel ground covers it from above.
        /// </summary>
        private bool IsUnderTerrainCeiling(Vector3 target)
        {
            // Needs a known terrain height and a point at least 1 m below it. Example: terrain at
            // 10, a target at 9.2 fails, at 8.9 goes on to the probe.
            if (!OriginalHeight(target, out float terrainHeight) || target.y >= terrainHeight - 1f)
            {
                return false;
            }

            // The ray starts CeilingProbeHeight above the target and stops CeilingProbeClearance
            // short of it, so solid right at the target is not taken for a ceiling.
            Vector3 origin = target + Vector3.up * CeilingProbeHeight;
            float distance = CeilingProbeHeight - CeilingProbeClearance;
            int hitCount = Physics.RaycastNonAlloc(
                origin, Vector3.down, _ceilingHits, distance, VoxelGroundProbe.TerrainAndPieceMask);
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = _ceilingHits[i];
                // A voxel hit or any collider carrying a Heightmap counts as ceiling; a hit on a
                // piece alone does not.
                if (VoxelGroundProbe.IsVoxelHit(hit) || hit.collider.GetComponent<Heightmap>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The key comes from the rounded mesh origin, the same corner Dig uses for its overlap
        /// test.
        /// </summary>
        private static long ChunkKeyOf(ChunkRenderData data)
        {
            Vector3 origin = data.MeshObject.transform.position;
            return ChunkKey(Mathf.RoundToInt(origin.x), Mathf.RoundToInt(origin.z));
        }

        /// <summary>
        /// Row-major layout with X fastest, then Z, then Y, so Y is recovered as index divided by
        /// the lattice size squared.
        /// </summary>
        private static int LatticeIndex(int x, int y, int z)
        {
            return (y * PaintLatticeSize + z) * PaintLatticeSize + x;
        }

        /// <summary>
        /// Out-of-range heights clamp into the first or last band instead of indexing past the
        /// array.
        /// </summary>
        private static int PaintBandOf(float localY)
        {
            return Mathf.Clamp(Mathf.FloorToInt(localY / PaintBandHeight), 0, PaintBandCount - 1);
        }

        public void PaintUnderground(Vector3 worldPos, float radius, TerrainModifier.PaintType type)
        {
            // Every loaded chunk is tried; only chunks whose stored paint changed are submitted.
            foreach (ChunkRenderData data in _chunks.Values)
            {
                if (data == null || data.MeshObject == null)
                {
                    continue;
                }

                if (PaintUndergroundInChunk(data, worldPos, radius, type))
                {
                    SubmitUndergroundPaint(data, worldPos, radius, type);
                }
            }
        }

        private bool PaintUndergroundInChunk(ChunkRenderData data, Vector3 worldPos, float radius, TerrainModifier.PaintType type)
        {
            // Only Paved and Dirt are handled. Paved drives strength toward 255 and Dirt toward 0,
            // so Dirt erases earlier paving.
            if (type != TerrainModifier.PaintType.Paved && type != TerrainModifier.PaintType.Dirt)
            {
                return false;
            }

            float target = type == TerrainModifier.PaintType.Paved ? 255f : 0f;
            if (!PaintUndergroundChunk(data, worldPos, radius, target))
            {
                return false;
            }

            // A change in which bands hold paint needs a full mesh rebuild; otherwise only the
            // existing mask textures are rewritten.
            if (PaintedBandsChanged(data))
            {
                RebuildMesh(data);
            }
            else
            {
                RefreshUndergroundMasks(data);
            }

            return true;
        }

        /// <summary>
        /// Blends strength at lattice points within radius horizontally and within
        /// UndergroundPaintVerticalReach vertically of the brush centre, in chunk-local coordinates
        /// clamped to 0..64. Returns whether any stored value changed.
        /// </summary>
        private bool PaintUndergroundChunk(ChunkRenderData data, Vector3 worldPos, float radius, float target)
        {
            Vector3 local = worldPos - data.MeshObject.transform.position;
            int minX = Mathf.Max(0, Mathf.FloorToInt(local.x - radius));
            int maxX = Mathf.Min(64, Mathf.CeilToInt(local.x + radius));
            int minZ = Mathf.Max(0, Mathf.FloorToInt(local.z - radius));
            int maxZ = Mathf.Min(64, Mathf.CeilToInt(local.z + radius));
            int minY = Mathf.Max(0, Mathf.FloorToInt(local.y - UndergroundPaintVerticalReach));
            int maxY = Mathf.Min(64, Mathf.CeilToInt(local.y + UndergroundPaintVerticalReach));
            // An empty range means the brush lies wholly outside this chunk.
            if (minX > maxX || minZ > maxZ || minY > maxY)
            {
                return false;
            }

            long chunkKey = ChunkKeyOf(data);
            if (!_undergroundPaved.TryGetValue(chunkKey, out Dictionary<int, byte> paved))
            {
                // With nothing stored and a target of 0 there is nothing to erase, so no empty
                // dictionary is created.
                if (target <= 0f)
                {
                    return false;
                }

                paved = new Dictionary<int, byte>();
                _undergroundPaved[chunkKey] = paved;
            }

            bool changed = false;
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float dx = x - local.x;
                    float dz = z - local.z;
                    float distance = Mathf.Sqrt(dx * dx + dz * dz);
                    if (distance > radius)
                    {
                        continue;
                    }

                    // The 0.1 exponent keeps most of the disc near full strength and drops sharply
                    // only at the rim. Example: halfway out the weight is 0.5^0.1, about 0.93, so
                    // a paved blend from 0 gives 238; at the rim it is 0 and nothing changes.
                    float weight = Mathf.Pow(1f - Mathf.Clamp01(distance / radius), 0.1f);
                    for (int y = minY; y <= maxY; y++)
                    {
                        changed |= BlendLatticePoint(paved, LatticeIndex(x, y, z), target, weight);
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// A missing entry reads as 0. Results of 0 are removed rather than stored, so an absent
        /// key and zero strength mean the same thing.
        /// </summary>
        private static bool BlendLatticePoint(Dictionary<int, byte> paved, int index, float target, float weight)
        {
            paved.TryGetValue(index, out byte current);
            byte blended = (byte)Mathf.RoundToInt(Mathf.Lerp(current, target, weight));
            if (blended == current)
            {
                return false;
            }

            if (blended == 0)
            {
                paved.Remove(index);
            }
            else
            {
                paved[index] = blended;
            }

            return true;
        }

        /// <summary>
        /// Marks each band that holds at least one stored lattice point.
        /// </summary>
        private bool[] CollectPaintedBands(ChunkRenderData data)
        {
            bool[] bands = new bool[PaintBandCount];
            if (!_undergroundPaved.TryGetValue(ChunkKeyOf(data), out Dictionary<int, byte> paved))
            {
                return bands;
            }

            foreach (int index in paved.Keys)
            {
                // Integer division by the squared lattice size recovers the Y row from the index
                // layout in LatticeIndex.
                int y = index / (PaintLatticeSize * PaintLatticeSize);
                bands[PaintBandOf(y)] = true;
                // An even lattice row is shared with the band below.
                if (y % 2 == 0 && y > 0)
                {
                    bands[PaintBandOf(y - 1)] = true;
                }
            }

            return bands;
        }

        /// <summary>
        /// True as soon as any band's need for a mask differs from whether a mask texture already
        /// exists for it.
        /// </summary>
        private bool PaintedBandsChanged(ChunkRenderData data)
        {
            bool[] bands = CollectPaintedBands(data);
            for (int band = 0; band < PaintBandCount; band++)
            {
                bool hasMask = data.PaintBandMasks.ContainsKey(band);
                if (bands[band] != hasMask)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The base pixels are rebuilt first because every band mask is blended from them. A chunk
        /// with no stored paint passes null, which gives each band its base pixels unchanged.
        /// </summary>
        private void RefreshUndergroundMasks(ChunkRenderData data)
        {
            BuildUndergroundBasePixels(data);
            WriteMask(
                data.UndergroundMask ?? (data.UndergroundMask = NewUndergroundMask("TerraformUndergroundDirt")),
                _undergroundBasePixels);
            _undergroundPaved.TryGetValue(ChunkKeyOf(data), out Dictionary<int, byte> paved);
            foreach (KeyValuePair<int, Texture2D> entry in data.PaintBandMasks)
            {
                WritePaintBandMask(entry.Value, paved, entry.Key);
            }
        }

        /// <summary>
        /// The native heightmap paint mask is read by reflection and only used when its size
        /// matches the lattice. Seam texels keep its red and blue with green zeroed; all others get
        /// the fixed UndergroundDirt red. Alpha is always UndergroundMaskAlpha.
        /// </summary>
        private void BuildUndergroundBasePixels(ChunkRenderData data)
        {
            EnsureHeightmapReflection();
            Texture2D nativeMask = _paintMaskField?.GetValue(data.Heightmap) as Texture2D;
            Color32[] nativePixels =
                nativeMask != null && nativeMask.width == PaintLatticeSize && nativeMask.height == PaintLatticeSize
                    ? nativeMask.GetPixels32()
                    : null;
            for (int i = 0; i < _undergroundBasePixels.Length; i++)
            {
                _undergroundBasePixels[i] = nativePixels != null && data.SurfaceSeamTexels[i]
                    ? new Color32(nativePixels[i].r, 0, nativePixels[i].b, UndergroundMaskAlpha)
                    : new Color32(UndergroundDirt, 0, 0, UndergroundMaskAlpha);
            }
        }

        private static void MarkSurfaceSeamTexels(
            ChunkRenderData data, Vector3[] verts, List<bool> onTerrainSurface, SubmeshSorter submeshes)
        {
            // Flags each vertex used by any surface submesh so underground vertices shared with
            // the surface can be found.
            bool[] onSurfaceSubmesh = new bool[verts.Length];
            foreach (List<int> indices in submeshes.SurfaceLists())
            {
                foreach (int index in indices)
                {
                    onSurfaceSubmesh[index] = true;
                }
            }

            bool[] texels = data.SurfaceSeamTexels;
            Array.Clear(texels, 0, texels.Length);
            foreach (List<int> indices in submeshes.UndergroundLists())
            {
                foreach (int index in indices)
                {
                    // Only underground vertices touching the surface, by shared submesh use or the
                    // onTerrainSurface flag, mark seam texels; the array is cleared first so old
                    // seams drop out.
                    if (onSurfaceSubmesh[index] || onTerrainSurface[index])
                    {
                        MarkTexelsAround(texels, verts[index]);
                    }
                }
            }
        }

        /// <summary>
        /// Marks a block from one texel before to two after the vertex cell on each axis, clamped
        /// to 0..64. Example: local X 10.3 marks columns 9 to 12.
        /// </summary>
        private static void MarkTexelsAround(bool[] texels, Vector3 local)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(local.x) - 1);
            int maxX = Mathf.Min(64, Mathf.FloorToInt(local.x) + 2);
            int minZ = Mathf.Max(0, Mathf.FloorToInt(local.z) - 1);
            int maxZ = Mathf.Min(64, Mathf.FloorToInt(local.z) + 2);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    texels[z * PaintLatticeSize + x] = true;
                }
            }
        }

        /// <summary>
        /// Bilinear interpolation of the stored surface heights. The cell is capped at 63, so X of
        /// 64 gives cell 63 with fraction 1 and samples the last column exactly. Example: local
        /// (10.25, 5.5) blends cells 10–11 at 0.25 and rows 5–6 at 0.5.
        /// </summary>
        private static float NativeSurfaceLocalY(ChunkRenderData data, Vector3 local)
        {
            float x = Mathf.Clamp(local.x, 0f, 64f);
            float z = Mathf.Clamp(local.z, 0f, 64f);
            int cellX = Mathf.Min((int)x, 63);
            int cellZ = Mathf.Min((int)z, 63);
            float fracX = x - cellX;
            float fracZ = z - cellZ;
            float[] heights = data.SurfaceLocalY;
            float near = Mathf.Lerp(
                heights[cellZ * PaintLatticeSize + cellX],
                heights[cellZ * PaintLatticeSize + cellX + 1],
                fracX);
            float far = Mathf.Lerp(
                heights[(cellZ + 1) * PaintLatticeSize + cellX],
                heights[(cellZ + 1) * PaintLatticeSize + cellX + 1],
                fracX);
            return Mathf.Lerp(near, far, fracZ);
        }

        private static Texture2D NewUndergroundMask(string name)
        {
            // Clamp wrapping keeps edge texels from sampling the opposite side of the chunk.
            Texture2D mask = new Texture2D(PaintLatticeSize, PaintLatticeSize) { name = name };
            mask.wrapMode = TextureWrapMode.Clamp;
            return mask;
        }

        private static void WriteMask(Texture2D mask, Color32[] pixels)
        {
            // Apply uploads the pixel data to the GPU; without it the texture keeps its old
            // contents.
            mask.SetPixels32(pixels);
            mask.Apply();
        }

        /// <summary>
        /// Takes the strongest strength over rows minY to maxY inclusive at each X/Z, so a band
        /// also reads the first row of the band above it. Full strength turns red to 0 and blue to
        /// 255; zero strength leaves the base pixel.
        /// </summary>
        private void WritePaintBandMask(Texture2D mask, Dictionary<int, byte> paved, int band)
        {
            int minY = band * PaintBandHeight;
            int maxY = Mathf.Min(64, minY + PaintBandHeight);
            for (int z = 0; z < PaintLatticeSize; z++)
            {
                for (int x = 0; x < PaintLatticeSize; x++)
                {
                    byte strength = 0;
                    if (paved != null)
                    {
                        for (int y = minY; y <= maxY; y++)
                        {
                            if (paved.TryGetValue(LatticeIndex(x, y, z), out byte value) && value > strength)
                            {
                                strength = value;
                            }
                        }
                    }

                    int index = z * PaintLatticeSize + x;
                    Color32 basePixel = _undergroundBasePixels[index];
                    float blend = strength / 255f;
                    // The _maskPixels buffer is shared by all bands; each band is written to its
                    // texture before the next one overwrites the buffer.
                    _maskPixels[index] = new Color32(
                        (byte)Mathf.RoundToInt(basePixel.r * (1f - blend)),
                        0,
                        (byte)Mathf.RoundToInt(Mathf.Lerp(basePixel.b, 255f, blend)),
                        UndergroundMaskAlpha);
                }
            }

            WriteMask(mask, _maskPixels);
        }

        /// <summary>
        /// Creates a texture for each newly painted band and destroys the texture of each band that
        /// no longer holds paint, then redraws all masks.
        /// </summary>
        private void SyncUndergroundMasks(ChunkRenderData data, bool[] paintedBands)
        {
            for (int band = 0; band < PaintBandCount; band++)
            {
                bool hasMask = data.PaintBandMasks.TryGetValue(band, out Texture2D mask);
                if (paintedBands[band] && !hasMask)
                {
                    data.PaintBandMasks[band] = NewUndergroundMask(string.Format("TerraformUndergroundPaint_{0}", band));
                }

                if (!paintedBands[band] && hasMask)
                {
                    Destroy(mask);
                    data.PaintBandMasks.Remove(band);
                }
            }

            RefreshUndergroundMasks(data);
        }

        /// <summary>
        /// Destroys the dirt mask and every band mask and empties the band table, so the chunk
        /// holds no mask textures afterwards.
        /// </summary>
        private static void DestroyUndergroundMasks(ChunkRenderData data)
        {
            if (data.UndergroundMask != null)
            {
                Destroy(data.UndergroundMask);
            }
            data.UndergroundMask = null;

            foreach (Texture2D mask in data.PaintBandMasks.Values)
            {
                Destroy(mask);
            }
            data.PaintBandMasks.Clear();
        }

        private void SetUndergroundPaint(long chunkKey, Dictionary<int, byte> paved)
        {
            // Null or empty paint removes the chunk's entry, so chunks without paint have no
            // dictionary.
            if (paved == null || paved.Count == 0)
            {
                _undergroundPaved.Remove(chunkKey);
                return;
            }

            _undergroundPaved[chunkKey] = paved;
        }

        /// <summary>
        /// Modes that remove ground; only these paint the terrain cells the dig opens.
        /// </summary>
        private static bool IsCarvingMode(DigMode mode)
        {
            return mode == DigMode.Surface || mode == DigMode.UndergroundTunnel || mode == DigMode.OpenHoleDeepen;
        }

        /// <summary>
        /// Vertical radius is the larger of 1.75 times the radius and the radius plus 0.75.
        /// Example: radius 2 gives 3.5; radius 0.5 gives 1.25, so small raises still get a 0.75
        /// margin.
        /// </summary>
        private static float RaiseVerticalRadius(float radius)
        {
            return Mathf.Max(radius * 1.75f, radius + 0.75f);
        }

        /// <summary>
        /// Perlin noise shifts the crater rim by up to NoiseAmplitude of the base radius either
        /// way. Example: noise 0.75 gives baseRadius times (1 + NoiseAmplitude / 2); noise 0.5
        /// leaves it unchanged.
        /// </summary>
        private static float CraterRadiusAt(float worldX, float worldZ, float baseRadius)
        {
            float noise = Mathf.PerlinNoise(
                worldX * NoiseFrequency + NoiseOffset,
                worldZ * NoiseFrequency + NoiseOffset);
            return baseRadius * (1f + (noise - 0.5f) * 2f * NoiseAmplitude);
        }

        /// <summary>
        /// Averages three planar Perlin samples so the value varies along all three axes, then maps
        /// an average of 0.5 to 0 and widens the spread to about −1..1.
        /// </summary>
        private static float PickaxeNoiseAt(float worldX, float worldY, float worldZ)
        {
            float xy = Mathf.PerlinNoise(worldX * PickaxeNoiseFrequency, worldY * PickaxeNoiseFrequency);
            float yz = Mathf.PerlinNoise(worldY * PickaxeNoiseFrequency, worldZ * PickaxeNoiseFrequency);
            float zx = Mathf.PerlinNoise(worldZ * PickaxeNoiseFrequency, worldX * PickaxeNoiseFrequency);
            return ((xy + yz + zx) / 3f - 0.5f) * 2f;
        }

        public void Dig(Vector3 worldPos, float radius, DigMode mode)
        {
            Dig(worldPos, radius, mode, Vector3.up);
        }

        /// <summary>
        /// The normal is normalized here, so callers may pass any non-zero length.
        /// </summary>
        public void Dig(Vector3 worldPos, float radius, DigMode mode, Vector3 normal)
        {
            Dig(new DigRecord
            {
                WorldPos = worldPos,
                Normal = normal.normalized,
                Radius = radius,
                Mode = mode
            });
        }

        /// <summary>
        /// Applies one dig to every chunk the footprint reaches and then runs the once-per-dig
        /// follow-up. The footprint is the larger of the widened radius and the mode's own
        /// footprint.
        /// </summary>
        private void Dig(DigRecord record)
        {
            Vector3 worldPos = record.WorldPos;
            float radius = record.Radius;
            DigMode mode = record.Mode;

            Stopwatch perf = VerboseLogs ? Stopwatch.StartNew() : null;
            int chunksHit = 0;
            float solidRemoved = 0f;
            float dugRadius = Mathf.Max(
                radius * OuterRadiusMultiplier,
                DigFootprintRadius(record));

            foreach (ChunkRenderData data in _chunks.Values)
            {
                if (data == null || data.MeshObject == null || data.Heightmap == null)
                {
                    continue;
                }

                Vector3 origin = data.MeshObject.transform.position;
                int minX = Mathf.RoundToInt(origin.x);
                int minZ = Mathf.RoundToInt(origin.z);
                // The overlap test uses the rounded origin, matching the keys built by ChunkKeyOf.
                if (!ChunkOverlapsDig(minX, minZ, worldPos, dugRadius))
                {
                    continue;
                }

                chunksHit++;
                // Removed solid is summed over all chunks so stone settling sees the whole dig.
                solidRemoved += ApplyDigToChunk(data, record);
                if (IsCarvingMode(mode))
                {
                    PaintGroundOpenedByDig(data, record);
                }
                SubmitDig(data, record);
            }

            // When no chunk overlaps, a warning is logged and FinishDig and SettleStone are
            // skipped; nothing was changed.
            if (chunksHit == 0)
            {
                TerraformPlugin.Log.LogWarning($"Dig: no chunk overlapping {worldPos} (total chunks={_chunks.Count})");
                return;
            }

            FinishDig(record);

            SettleStone(record, solidRemoved);

            if (perf != null)
            {
                DebugLog($"[perf] Dig total={perf.ElapsedMilliseconds}ms chunks={chunksHit}");
            }
        }

        private float ApplyDigToChunk(ChunkRenderData data, DigRecord record)
        {
            // Each record is added to the chunk's history before carving, so the history lists
            // every dig this chunk has received, in order.
            if (!_chunkDigHistory.TryGetValue(data.ChunkKey, out var chunkDigs))
            {
                chunkDigs = new List<DigRecord>();
                _chunkDigHistory[data.ChunkKey] = chunkDigs;
            }
            chunkDigs.Add(record);

            EnsureChunkAllocated(data);
            // Drains any count left from earlier work, so the second call below returns only what
            // this carve removed.
            data.Chunk.TakeSolidRemoved();

            CarveCrater(data, record);

            float solidRemoved = data.Chunk.TakeSolidRemoved();
            // Cell ownership is refreshed for the dig's rectangle before the mesh rebuild.
            RefreshCellOwnership(data, CellRectForDig(data, record));
            RebuildMesh(data);
            if (VerboseLogs)
            {
                DebugLog($"Dig world=({record.WorldPos.x:F2},{record.WorldPos.y:F2},{record.WorldPos.z:F2}) " +
                    $"mode={record.Mode} terrainH={data.TerrainHeight:F1} history={chunkDigs.Count}");
            }

            return solidRemoved;
        }

        /// <summary>
        /// Paints the terrain cells under the footprint that the voxel dig opened. The heightmap is
        /// only poked and grass only reset when at least one cell changed.
        /// </summary>
        private void PaintGroundOpenedByDig(ChunkRenderData data, DigRecord record)
        {
            Vector3 worldPos = record.WorldPos;
            float dugRadius = DigFootprintRadius(record);
            int minX = Mathf.FloorToInt(worldPos.x - dugRadius);
            int maxX = Mathf.FloorToInt(worldPos.x + dugRadius);
            int minZ = Mathf.FloorToInt(worldPos.z - dugRadius);
            int maxZ = Mathf.FloorToInt(worldPos.z + dugRadius);
            int paintedCells = PaintCellsOpenedByVoxel(data, minX, maxX, minZ, maxZ);
            if (paintedCells == 0)
            {
                return;
            }

            data.Heightmap.Poke(false);
            // The grass radius reaches the corners of the footprint square plus 0.5. Example:
            // footprint 3 gives about 4.74.
            ClutterSystem.instance?.ResetGrass(
                worldPos,
                dugRadius * Mathf.Sqrt(2f) + 0.5f);
        }

        private void FinishDig(DigRecord record)
        {
            RefreshWaterLeaks();
            // Navigation is marked dirty over a square 2 m wider on each side than the widened dig
            // radius.
            float navMargin = record.Radius * OuterRadiusMultiplier + 2f;
            MarkNavDirty(
                record.WorldPos.x - navMargin,
                record.WorldPos.z - navMargin,
                record.WorldPos.x + navMargin,
                record.WorldPos.z + navMargin);
        }

        private void CarveCrater(ChunkRenderData data, DigRecord dig)
        {
            EnsureChunkAllocated(data);

            // Smooth and Level share the plane flattening. OpenHoleDeepen adds a funnel of
            // OpenHoleFunnelHeight; UndergroundTunnel and any other mode carve a plain pickaxe
            // sphere.
            switch (dig.Mode)
            {
                case DigMode.Surface:
                    CarveSurfaceCrater(data, dig.WorldPos, dig.Radius);
                    break;
                case DigMode.Raise:
                    CarveRaiseMound(data, dig);
                    break;
                case DigMode.Smooth:
                case DigMode.Level:
                    FlattenTowardPlane(data, dig);
                    break;
                case DigMode.OpenHoleDeepen:
                    CarvePickaxeSphere(data, dig.WorldPos, OpenHoleFunnelHeight);
                    break;
                default:
                    CarvePickaxeSphere(data, dig.WorldPos, 0f);
                    break;
            }
        }
    }
}
