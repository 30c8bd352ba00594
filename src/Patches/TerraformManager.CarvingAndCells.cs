/*
 * Writes dig edits into a chunk's grid of signed samples, indexed 0..64 on each axis from the
 * chunk mesh position rounded to whole units, where a positive value is air and a negative one
 * solid. Each writer then reconciles the terrain heightmap cells with what the voxels now hold.
 * The crater and pickaxe writers only ever raise a sample, removing ground. The mound writer only
 * lowers one, adding ground, and the flatten writer moves samples either way by a bounded step.
 * RefreshCellOwnership marks a heightmap cell replaced when voxels near its surface are altered,
 * punches a hole there, keeps deep cells as craters in a world-keyed set and mirrors that set onto
 * LOD heightmaps; the crater writer reads CellReplaced through ColumnTopY, so its natural surface
 * follows the last refresh. Removed volume accrues stone as a fractional balance in the local
 * player's custom data.
 */
using System.Collections.Generic;
using HarmonyLib;
using Terraform.Digging;
using Terraform.Voxel.Core;
using UnityEngine;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        // Surface crater: every corner of each punched cell is lowered into a
        // smooth shelf with a parabolic pit towards the centre.
        private void CarveSurfaceCrater(ChunkRenderData data, Vector3 worldPos, float radius) {
            // The chunk origin is the mesh position rounded to whole units; a world integer
            // coordinate minus the origin gives the local sample index.
            Vector3 meshPos = data.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(meshPos.x);
            int originY = Mathf.RoundToInt(meshPos.y);
            int originZ = Mathf.RoundToInt(meshPos.z);
            // The footprint is radius times OuterRadiusMultiplier, the bowl is radius times
            // BowlRadiusMultiplier, and the full shelf drop is radius times ShelfDepthMultiplier.
            float outerRadius = radius * OuterRadiusMultiplier;
            float bowlRadius = radius * BowlRadiusMultiplier;
            float shelfHeight = radius * ShelfDepthMultiplier;

            // Cell range covering the footprint, both ends floored; e.g. dig x=10.3 with
            // outerRadius 2 gives cells 8..12.
            int worldCellMinX = Mathf.FloorToInt(worldPos.x - outerRadius);
            int worldCellMaxX = Mathf.FloorToInt(worldPos.x + outerRadius);
            int worldCellMinZ = Mathf.FloorToInt(worldPos.z - outerRadius);
            int worldCellMaxZ = Mathf.FloorToInt(worldPos.z + outerRadius);
            bool[,] punchedMask = BuildPunchedCellMask(
                worldCellMinX, worldCellMaxX,
                worldCellMinZ, worldCellMaxZ,
                worldPos, outerRadius);
            // Cells outside the mask's range count as not punched, so corners on the edge of the
            // range become boundary nodes.
            bool IsCurrentCellPunched(int worldX, int worldZ) {
                return IsMaskedCellPunched(punchedMask, worldCellMinX, worldCellMinZ, worldX, worldZ);
            }
            // These counters feed only the verbose log.
            int outOfChunk = 0;
            int interiorNodes = 0;
            int boundaryNodes = 0;
            // Corners are shared by up to four punched cells; each is carved once, from the surface before this dig.
            bool[,] carved = new bool[65, 65];

            for (int wcZ = worldCellMinZ; wcZ <= worldCellMaxZ; wcZ++) {
                for (int wcX = worldCellMinX; wcX <= worldCellMaxX; wcX++) {
                    if (!IsCurrentCellPunched(wcX, wcZ)) continue;
                    // Cell (wcX, wcZ) spans corners wcX..wcX+1 and wcZ..wcZ+1, so its lower
                    // corner's local index is the world cell minus the origin.
                    int baseVX = wcX - originX;
                    int baseVZ = wcZ - originZ;
                    for (int dVZ = 0; dVZ <= 1; dVZ++) {
                        for (int dVX = 0; dVX <= 1; dVX++) {
                            int vx = baseVX + dVX;
                            int vz = baseVZ + dVZ;
                            // Corners outside 0..64 belong to a neighbouring chunk and are only
                            // counted here.
                            if (vx < 0 || vx > 64 || vz < 0 || vz > 64) { outOfChunk++; continue; }
                            int cornerX = originX + vx;
                            int cornerZ = originZ + vz;

                            // The four cells sharing corner (cornerX, cornerZ) are
                            // cornerX-1..cornerX by cornerZ-1..cornerZ; if any is unpunched, the
                            // corner sits on the rim and is left at the natural surface so the
                            // carve meets untouched terrain.
                            bool boundaryNode =
                                !IsCurrentCellPunched(cornerX, cornerZ)
                                || !IsCurrentCellPunched(cornerX - 1, cornerZ)
                                || !IsCurrentCellPunched(cornerX, cornerZ - 1)
                                || !IsCurrentCellPunched(cornerX - 1, cornerZ - 1);
                            // Counted before the carved check, so a corner shared by several
                            // punched cells is counted once per visit.
                            if (boundaryNode) boundaryNodes++; else interiorNodes++;
                            // The flag ensures ColumnTopY below reads this column before any write
                            // to it in this dig.
                            if (carved[vx, vz]) continue;
                            carved[vx, vz] = true;

                            // Natural surface is the heightmap height at the corner, or the voxel
                            // top surface when a neighbouring cell is already replaced, so
                            // repeated digs deepen the existing crater.
                            float naturalMeshY = ColumnTopY(data, vx, vz,
                                SampleHeightmapMeshY(data.Heightmap,
                                    new Vector3(cornerX, 0f, cornerZ), data.TerrainHeight));

                            float dx = cornerX - worldPos.x;
                            float dz = cornerZ - worldPos.z;
                            float horizontalDist = Mathf.Sqrt(dx * dx + dz * dz);
                            // cellDist grows inward from the rim and cellBlend is the ramp width;
                            // the 0.001 floor avoids a divide by zero.
                            float cellDist = outerRadius - horizontalDist;
                            float cellBlend = outerRadius - bowlRadius + 1f;
                            float shelf01 = Mathf.Clamp01(cellDist / Mathf.Max(cellBlend, 0.001f));
                            // Smoothstep s*s*(3-2s) of the ramp fraction; e.g. outerRadius 3,
                            // bowlRadius 1.5 gives cellBlend 2.5, and a corner 2 away has s=0.4,
                            // so the drop is 0.352 of shelfHeight.
                            float shelfDrop = shelf01 * shelf01 * (3f - 2f * shelf01) * shelfHeight;

                            // Bowl edge radius for this corner as returned by CraterRadiusAt; the
                            // bowl is only added inside it.
                            float boundaryCrater = CraterRadiusAt(cornerX, cornerZ, bowlRadius);
                            float craterDepth = 0f;
                            if (horizontalDist < boundaryCrater) {
                                float crater01 = horizontalDist / Mathf.Max(boundaryCrater, 0.001f);
                                // Depth falls from the full radius times BowlDepthMultiplier at
                                // the centre to 0 at the edge; with exponent 2, a corner halfway
                                // out gets 0.75 of full depth.
                                craterDepth = radius * BowlDepthMultiplier * (1f - Mathf.Pow(crater01, BowlFalloffExponent));
                            }

                            float totalDrop = shelfDrop + craterDepth;
                            float floorY = naturalMeshY - totalDrop;
                            // Writes start one unit under the carved floor so a solid sample lies
                            // beneath the new surface.
                            int minVY = Mathf.FloorToInt(floorY) - 1;
                            int maxVY = originY + 64;

                            // The lower limit is raised to ProtectedYLocalExclusive(originY), and
                            // the upper limit caps at the chunk's top sample, 64.
                            int minVYLocal = Mathf.Max(ProtectedYLocalExclusive(originY), minVY - originY);
                            int maxVYLocal = Mathf.Min(64, maxVY - originY);

                            for (int vyLocal = minVYLocal; vyLocal <= maxVYLocal; vyLocal++) {
                                int wcY = originY + vyLocal;

                                float sampleVal;
                                if (boundaryNode) {
                                    // Rim corners encode distance to the unchanged natural
                                    // surface, clamped to ±1.
                                    sampleVal = Mathf.Clamp(wcY - naturalMeshY, -1f, 1f);
                                    // An exact zero is replaced by SeedSurfaceValue, as every
                                    // writer in this class does.
                                    if (sampleVal == 0f) sampleVal = SeedSurfaceValue;
                                } else if (wcY > naturalMeshY) {
                                    sampleVal = 1f; // above the natural surface is air
                                } else {
                                    // Signed height above the carved floor, plus SdfBias; e.g.
                                    // floorY 10.4 gives 0.6 (air) at y=11 and -0.4 (solid) at y=10
                                    // before bias.
                                    sampleVal = Mathf.Clamp(wcY - floorY + SdfBias, -1f, 1f);
                                }
                                float existing = data.Chunk.Get(vx, vyLocal, vz).Value;
                                // Only larger (more air) values are written, so carving never
                                // refills ground and overlapping digs keep the deeper result.
                                if (sampleVal <= existing) continue;
                                data.Chunk.Write(vx, vyLocal, vz, sampleVal);
                            }
                        }
                    }
                }
            }
            if (VerboseLogs) {
                string hmName = data.Heightmap != null ? data.Heightmap.gameObject.name : "?";
                DebugLog($"[carve-surface] hm={hmName} " +
                    $"dig=({worldPos.x:F2},{worldPos.y:F2},{worldPos.z:F2}) r={radius:F1} " +
                    $"outerR={outerRadius:F1} " +
                    $"chunkOrigin=({originX},{originY},{originZ}) " +
                    $"cellRange=[{worldCellMinX}..{worldCellMaxX}]x[{worldCellMinZ}..{worldCellMaxZ}] " +
                    $"corners: boundary={boundaryNodes} interior={interiorNodes} outOfChunk={outOfChunk}");
            }
        }

        // Pickaxe: a noise-perturbed sphere around the hit point, unioned with a
        // 45-degree funnel that opens upward from it.
        private void CarvePickaxeSphere(ChunkRenderData data, Vector3 worldPos, float funnelHeight) {
            Vector3 meshPos = data.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(meshPos.x);
            int originY = Mathf.RoundToInt(meshPos.y);
            int originZ = Mathf.RoundToInt(meshPos.z);
            int protectedYLocal = ProtectedYLocalExclusive(originY);

            // Bounding box: horizontal radius = largest sphere radius + funnelHeight;
            //               vertical = [-largest sphere radius, +max(sphere radius, funnelHeight)].
            float horizontalRadius = PickaxeRadius + PickaxeNoiseAmplitude + funnelHeight / OpenHoleFunnelSlope;
            // PickaxeRadius plus PickaxeNoiseAmplitude bounds the noisy sphere for noise values up
            // to 1 in magnitude.
            float verticalMin = PickaxeRadius + PickaxeNoiseAmplitude;
            float verticalMax = funnelHeight;

            // One extra unit on each side keeps samples just outside the shell, whose clamped
            // values still shape the surface.
            int minWorldX = Mathf.FloorToInt(worldPos.x - horizontalRadius) - 1;
            int maxWorldX = Mathf.CeilToInt(worldPos.x + horizontalRadius) + 1;
            int minWorldY = Mathf.FloorToInt(worldPos.y - verticalMin) - 1;
            int maxWorldY = Mathf.CeilToInt(worldPos.y + Mathf.Max(verticalMin, verticalMax)) + 1;
            int minWorldZ = Mathf.FloorToInt(worldPos.z - horizontalRadius) - 1;
            int maxWorldZ = Mathf.CeilToInt(worldPos.z + horizontalRadius) + 1;

            int written = 0;
            int outOfChunk = 0;
            int outsideSphere = 0;

            for (int wcZ = minWorldZ; wcZ <= maxWorldZ; wcZ++) {
                for (int wcY = minWorldY; wcY <= maxWorldY; wcY++) {
                    for (int wcX = minWorldX; wcX <= maxWorldX; wcX++) {
                        int vx = wcX - originX;
                        int vy = wcY - originY;
                        int vz = wcZ - originZ;
                        // Samples outside the chunk or below the protected layer are skipped and
                        // counted.
                        if (vx < 0 || vx > 64 || vy < protectedYLocal || vy > 64 || vz < 0 || vz > 64) {
                            outOfChunk++;
                            continue;
                        }

                        float dx = wcX - worldPos.x;
                        float rise = wcY - worldPos.y;
                        float dz = wcZ - worldPos.z;

                        // Euclidean 3D distance, so the carved shape is a true
                        // sphere rather than one capped at the surface.
                        float dist3d = Mathf.Sqrt(dx * dx + rise / PickaxeHeightMultiplier * (rise / PickaxeHeightMultiplier) + dz * dz);

                        // Noise-perturbed sphere radius.
                        float noiseVal = PickaxeNoiseAt(wcX, wcY, wcZ);
                        // Noise is sampled per world sample, so neighbouring chunks agree on the
                        // same radius at shared positions.
                        float targetRadius = PickaxeRadius + noiseVal * PickaxeNoiseAmplitude;

                        // Union of the sphere and the upward funnel.
                        float sdf = Mathf.Max(
                            targetRadius - dist3d,
                            FunnelSdf(dx, rise, dz, targetRadius, funnelHeight));

                        // Samples more than one unit outside both shapes cannot change the clamped
                        // field and are skipped.
                        if (sdf < -1f) { outsideSphere++; continue; }
                        sdf = Mathf.Clamp(sdf, -1f, 1f);
                        if (sdf == 0f) sdf = SeedSurfaceValue;

                        float existing = data.Chunk.Get(vx, vy, vz).Value;
                        // Only larger values are written; written counts only the writes the chunk
                        // reports as accepted.
                        if (sdf <= existing) continue;
                        if (data.Chunk.Write(vx, vy, vz, sdf)) written++;
                    }
                }
            }

            if (VerboseLogs) {
                string hmName = data.Heightmap != null ? data.Heightmap.gameObject.name : "?";
                DebugLog($"[carve-pickaxe] hm={hmName} " +
                    $"dig=({worldPos.x:F2},{worldPos.y:F2},{worldPos.z:F2}) r={PickaxeRadius:F2} " +
                    $"chunkOrigin=({originX},{originY},{originZ}) " +
                    $"writes={written} skippedOutsideSphere={outsideSphere} outOfChunk={outOfChunk}");
            }
        }

        // Funnel opening upward from the epicentre with a 45-degree wall
        // (r = base + rise). SDF = (r - rH) / sqrt(2). Outside the band
        // 0..funnelHeight above the epicentre it returns -1.
        private static float FunnelSdf(float dx, float rise, float dz, float baseRadius, float funnelHeight) {
            // Below the epicentre or above funnelHeight the funnel reports fully outside, so the
            // union falls back to the sphere.
            if (rise < 0f || rise > funnelHeight) return -1f;
            // The funnel's radius widens by rise over OpenHoleFunnelSlope.
            float r = baseRadius + rise / OpenHoleFunnelSlope;
            float rH = Mathf.Sqrt(dx * dx + dz * dz);
            // Dividing the horizontal gap by √2 gives the perpendicular distance to a 45° wall;
            // e.g. base 1, slope 1, rise 2 gives r=3, and rH=2 yields about 0.707.
            return (r - rH) / Mathf.Sqrt(2f);
        }

        // Blend weight, 0..1, at a sample offset from the dig centre:
        //   level (square) — full weight inside the cube of half-size r
        //   level (round)  — full weight inside the sphere
        //   other modes    — cubic falloff towards the rim
        // 0 outside the brush.
        private static float FlattenWeight(DigRecord dig, Vector3 delta) {
            // The square level brush tests each axis against r, so it fills a cube, not a sphere.
            float r = dig.Radius;
            if (dig.Mode == DigMode.Level && dig.Square) {
                return Mathf.Abs(delta.x) <= r && Mathf.Abs(delta.y) <= r && Mathf.Abs(delta.z) <= r ? 1f : 0f;
            }
            float dist = delta.magnitude;
            if (dist > r) return 0f;
            if (dig.Mode == DigMode.Level) return 1f;
            // Cubic-style falloff by SmoothPower; with power 2 and a sample at half the radius the
            // weight is 0.75.
            return 1f - Mathf.Pow(Mathf.Clamp01(dist / r), SmoothPower);
        }

        // Moves the voxel field toward the plane through the aimed point with the
        // aimed face's normal, weighted by FlattenWeight and clamped to ±1.
        private void FlattenTowardPlane(ChunkRenderData data, DigRecord dig) {
            Vector3 center = dig.WorldPos;
            // A near-zero recorded normal falls back to straight up.
            Vector3 normal = dig.Normal.sqrMagnitude > 0.001f ? dig.Normal.normalized : Vector3.up;
            float r = dig.Radius;
            // Smooth moves each sample by at most 0.5 per pass.
            float maxAmount = dig.Mode == DigMode.Smooth ? SmoothMaxStep : LevelMaxStep;

            Vector3 meshPos = data.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(meshPos.x);
            int originY = Mathf.RoundToInt(meshPos.y);
            int originZ = Mathf.RoundToInt(meshPos.z);
            int protectedYLocal = ProtectedYLocalExclusive(originY);
            // The sample box is the brush cube plus one unit, clamped to 0..64 and to the
            // protected layer below.
            int localMinX = Mathf.Max(0, Mathf.FloorToInt(center.x - r) - 1 - originX);
            int localMaxX = Mathf.Min(64, Mathf.CeilToInt(center.x + r) + 1 - originX);
            int localMinY = Mathf.Max(protectedYLocal, Mathf.FloorToInt(center.y - r) - 1 - originY);
            int localMaxY = Mathf.Min(64, Mathf.CeilToInt(center.y + r) + 1 - originY);
            int localMinZ = Mathf.Max(0, Mathf.FloorToInt(center.z - r) - 1 - originZ);
            int localMaxZ = Mathf.Min(64, Mathf.CeilToInt(center.z + r) + 1 - originZ);

            int written = 0;
            for (int vz = localMinZ; vz <= localMaxZ; vz++) {
                for (int vy = localMinY; vy <= localMaxY; vy++) {
                    for (int vx = localMinX; vx <= localMaxX; vx++) {
                        Vector3 delta = new Vector3(originX + vx - center.x, originY + vy - center.y, originZ + vz - center.z);
                        float localWeight = FlattenWeight(dig, delta);
                        if (localWeight <= 0f) continue;
                        // Signed distance from the plane, positive on the normal side (air); e.g.
                        // with an up normal a sample 0.3 above gives 0.3 plus SdfBias.
                        float planeDistance = Mathf.Clamp(Vector3.Dot(delta, normal) + SdfBias, -1f, 1f);
                        float existing = data.Chunk.Get(vx, vy, vz).Value;
                        // The pull toward the plane is scaled by weight and capped at maxAmount;
                        // e.g. existing -1, target 0.5 and weight 0.75 give 1.125, cut to the cap.
                        float correction = Mathf.Clamp((planeDistance - existing) * localWeight, -maxAmount, maxAmount);
                        // Unlike the other writers this may fill or remove, so repeated passes
                        // converge on the plane.
                        float sampleVal = Mathf.Clamp(existing + correction, -1f, 1f);
                        if (sampleVal == 0f) sampleVal = SeedSurfaceValue;
                        if (data.Chunk.Write(vx, vy, vz, sampleVal)) written++;
                    }
                }
            }
            if (VerboseLogs) {
                string hmName = data.Heightmap != null ? data.Heightmap.gameObject.name : "?";
                DebugLog($"[carve-{dig.Mode}] hm={hmName} pos=({center.x:F2},{center.y:F2},{center.z:F2}) r={r:F2} " +
                    $"normal=({normal.x:F2},{normal.y:F2},{normal.z:F2}) writes={written}");
            }
        }

        // Raise writer: an ellipsoidal mound. With no recorded normal it stands
        // vertically; a recorded face normal orients it along the aimed face.
        private void CarveRaiseMound(ChunkRenderData data, DigRecord dig) {
            Vector3 worldPos = dig.WorldPos;
            float radius = dig.Radius;
            Vector3 recordedNormal = dig.Normal;

            Vector3 meshPos = data.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(meshPos.x);
            int originY = Mathf.RoundToInt(meshPos.y);
            int originZ = Mathf.RoundToInt(meshPos.z);

            // Ellipsoid body: the semi-axes across the normal are outerRadius; the
            // one along it is the recorded height, or the default for the radius
            // when none was recorded.
            float outerRadius = radius * OuterRadiusMultiplier;
            // A positive recorded height sets the semi-axis along the normal; otherwise
            // RaiseVerticalRadius derives it from the radius.
            float verticalRadius = dig.Height > 0f ? dig.Height : RaiseVerticalRadius(radius);
            // Interior distances are scaled by the shorter semi-axis.
            float shapeScale = Mathf.Min(verticalRadius, outerRadius);
            Vector3 normal = recordedNormal.sqrMagnitude > 0.001f ? recordedNormal.normalized : Vector3.up;
            // Vertical extent of the ellipsoid once tilted along the normal.
            float axisY2 = normal.y * normal.y;
            // Half-height of the tilted ellipsoid plus one unit; an up normal gives
            // verticalRadius+1, and a horizontal normal gives outerRadius+1.
            float verticalExtent = Mathf.Sqrt(
                outerRadius * outerRadius * (1f - axisY2) + verticalRadius * verticalRadius * axisY2) + 1f;

            // Same footprint and punched mask as the crater, so the mound covers the cells a
            // crater of this radius would.
            int worldCellMinX = Mathf.FloorToInt(worldPos.x - outerRadius);
            int worldCellMaxX = Mathf.FloorToInt(worldPos.x + outerRadius);
            int worldCellMinZ = Mathf.FloorToInt(worldPos.z - outerRadius);
            int worldCellMaxZ = Mathf.FloorToInt(worldPos.z + outerRadius);
            bool[,] punchedMask = BuildPunchedCellMask(
                worldCellMinX, worldCellMaxX,
                worldCellMinZ, worldCellMaxZ,
                worldPos, outerRadius);

            // Splits the offset into parts along and across the normal, each divided by its
            // semi-axis; the combined length is below 1 inside the ellipsoid.
            float EllipsoidMoundDistance(Vector3 delta) {
                // Normalized ellipsoid radius across and along the normal
                // (below 1 inside).
                float along = Vector3.Dot(delta, normal);
                float perpendicular = Mathf.Sqrt(Mathf.Max(0f, delta.sqrMagnitude - along * along))
                    / Mathf.Max(outerRadius, 0.001f);
                float lift = along / Mathf.Max(verticalRadius, 0.001f);
                float ellipsoidScale = Mathf.Sqrt(perpendicular * perpendicular + lift * lift);
                return MoundShapeDistance(ellipsoidScale, delta.magnitude, shapeScale);
            }
            bool IsCurrentCellPunched(int worldX, int worldZ) {
                return IsMaskedCellPunched(punchedMask, worldCellMinX, worldCellMinZ, worldX, worldZ);
            }
            int nodesTouched = 0;
            int outOfChunk = 0;

            for (int wcZ = worldCellMinZ; wcZ <= worldCellMaxZ; wcZ++) {
                for (int wcX = worldCellMinX; wcX <= worldCellMaxX; wcX++) {
                    if (!IsCurrentCellPunched(wcX, wcZ)) continue;
                    int baseVX = wcX - originX;
                    int baseVZ = wcZ - originZ;

                    for (int dVZ = 0; dVZ <= 1; dVZ++) {
                        for (int dVX = 0; dVX <= 1; dVX++) {
                            int vx = baseVX + dVX;
                            int vz = baseVZ + dVZ;
                            if (vx < 0 || vx > 64 || vz < 0 || vz > 64) { outOfChunk++; continue; }
                            nodesTouched++;
                            int cornerX = originX + vx;
                            int cornerZ = originZ + vz;
                            float dx = cornerX - worldPos.x;
                            float dz = cornerZ - worldPos.z;
                            // The column covers the ellipsoid's full vertical extent;
                            // only samples inside the shell are written.
                            int bottomY = Mathf.FloorToInt(worldPos.y - verticalExtent) - 1;
                            // Two units of headroom above the ellipsoid, capped at the chunk top.
                            int maxVYLocal = Mathf.Min(64, Mathf.CeilToInt(worldPos.y + verticalExtent) + 2 - originY);
                            int minVYLocal = Mathf.Max(ProtectedYLocalExclusive(originY), bottomY - originY);

                            for (int vyLocal = minVYLocal; vyLocal <= maxVYLocal; vyLocal++) {
                                int wcY = originY + vyLocal;
                                float bodyDistance = EllipsoidMoundDistance(
                                    new Vector3(dx, wcY - worldPos.y, dz));
                                // Samples at least a unit past the shell are left alone.
                                if (bodyDistance >= 1f) continue;
                                float sdfValue = Mathf.Clamp(bodyDistance + SdfBias, -1f, 1f);
                                VoxelCell cell = data.Chunk.Get(vx, vyLocal, vz);
                                // Only smaller (more solid) values are written, so raising never
                                // removes existing ground.
                                if (sdfValue >= cell.Value) continue;
                                data.Chunk.Write(vx, vyLocal, vz, sdfValue);
                            }
                        }
                    }
                }
            }
            if (VerboseLogs) {
                string hmName = data.Heightmap != null ? data.Heightmap.gameObject.name : "?";
                DebugLog($"[carve-raise] hm={hmName} pos=({worldPos.x:F2},{worldPos.y:F2},{worldPos.z:F2}) r={radius:F1} " +
                    $"outerR={outerRadius:F1} " +
                    $"chunkOrigin=({originX},{originY},{originZ}) " +
                    $"corners: touched={nodesTouched} outOfChunk={outOfChunk}");
            }
        }

        /// <summary>
        /// Outside, the shell point on the ray from the centre lies at
        /// distanceFromCenter/ellipsoidScale, so the result is the gap past it; e.g. distance 6 at
        /// scale 1.5 gives 2. Inside, scale 0.5 with insideScale 2 gives -1.
        /// </summary>
        private static float MoundShapeDistance(float ellipsoidScale, float distanceFromCenter, float insideScale) {
            // Inside the ellipsoid, scale the normalized radius to a signed
            // distance; outside it, use the radial distance past the shell.
            return ellipsoidScale < 1f
                ? (ellipsoidScale - 1f) * insideScale
                : distanceFromCenter * (1f - 1f / ellipsoidScale);
        }
        // Stone yield: stone follows the volume the dig actually removes, with
        // the fractional balance kept in the local player's custom data.
        private void SettleStone(DigRecord record, float solidRemoved) {
            Player player = Player.m_localPlayer;
            // With no local player nothing accrues and no stone drops.
            if (player == null) return;

            string raw;
            // raw stays null when no balance has been stored yet and is passed to ReadBalance as
            // is.
            player.m_customData.TryGetValue(StoneBalanceKey, out raw);

            // The stored balance grows with the removed volume, the dig mode and the server-synced
            // StonePerCubicMeter.
            float balance = StoneYield.Accrue(
                StoneYield.ReadBalance(raw),
                record.Mode,
                solidRemoved,
                Terraform.Network.ServerSync.StonePerCubicMeter);
            // Whole stones are taken from the balance by ref, and the balance left afterwards is
            // what gets saved.
            int whole = StoneYield.TakeWholeStones(ref balance);

            player.m_customData[StoneBalanceKey] = StoneYield.WriteBalance(balance);

            if (VerboseLogs) {
                DebugLog($"[stone] mode={record.Mode} removed={solidRemoved:F2}m3 " +
                    $"stones={whole} balance={balance:F2}");
            }
            // A drop is spawned only for one or more whole stones.
            if (whole > 0) DropStone(record.WorldPos, whole);
        }

        private static void DropStone(Vector3 position, int amount) {
            // Without a ZNetScene or the prefab, the drop is skipped with a warning and the stones
            // already taken from the balance are not restored.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(StonePrefabName)
                : null;
            if (prefab == null) {
                TerraformPlugin.Log.LogWarning("Stone drop skipped: prefab '" + StonePrefabName + "' not found.");
                return;
            }

            // The drop is scattered within StoneDropScatter of the dig position.
            Vector3 jittered = position + Random.insideUnitSphere * StoneDropScatter;
            ItemDrop drop = Object.Instantiate(prefab, jittered, Quaternion.identity).GetComponent<ItemDrop>();
            if (drop == null) return;
            // The item drop is initialised and then its stack is set to the whole-stone count.
            ItemDrop.OnCreateNew(drop, false);
            drop.SetStack(amount);
        }

        /// <summary>
        /// Tells whether the ground under a world cell's centre has been dug out, reading the
        /// heightmap through the cached heights list.
        /// </summary>
        private static bool CellGroundRemovedByVoxel(ChunkRenderData data, List<float> heights, Vector3 origin, int wcX, int wcZ) {
            float sampleX = wcX + 0.5f;
            float sampleZ = wcZ + 0.5f;
            float hmY = SampleHeightmapMeshYCached(data.Heightmap, heights, new Vector3(sampleX, 0f, sampleZ), data.TerrainHeight);

            float lx = sampleX - origin.x;
            float lz = sampleZ - origin.z;
            // Cell centres outside the chunk's 0..64 local span count as not removed.
            if (lx < 0f || lx > 64f || lz < 0f || lz > 64f) return false; // outside the chunk

            // Probe just below the heightmap surface at the cell centre; a positive
            // value there means the ground under this cell has been dug away.
            float localY = hmY - origin.y - SeamProbeDepth;
            // A probe below the chunk is raised to its bottom sample, and one above the top
            // returns false.
            if (localY < 0f) localY = 0f;
            if (localY > 64f) return false;
            float sv = SampleSdfTri(data.Chunk, lx, localY, lz);
            // A positive sample means air, so the ground below the heightmap surface is gone.
            return sv > 0f;
        }

        /// <summary>
        /// Builds a per-cell flag grid over the inclusive cell range, indexed by offset from the
        /// minimum cell.
        /// </summary>
        private static bool[,] BuildPunchedCellMask(
            int worldCellMinX, int worldCellMaxX,
            int worldCellMinZ, int worldCellMaxZ,
            Vector3 worldPos, float outerRadius) {
            int width = worldCellMaxX - worldCellMinX + 1;
            int height = worldCellMaxZ - worldCellMinZ + 1;
            var punched = new bool[width, height];
            // A cell is punched when its footprint comes within the slightly
            // shrunk outer radius of the dig centre.
            float clipRadius = Mathf.Max(0f, outerRadius - 0.15f);
            float clipRadiusSquared = clipRadius * clipRadius;
            for (int zOffset = 0; zOffset < height; zOffset++) {
                for (int xOffset = 0; xOffset < width; xOffset++) {
                    float sampleX = worldCellMinX + xOffset + 0.5f;
                    float sampleZ = worldCellMinZ + zOffset + 0.5f;
                    // Distance from the dig centre to the nearest edge of the cell's square on
                    // each axis, 0 when the centre lies within that span; e.g. centre x=10.3 and
                    // cell 12 give 12.5-10.3-0.5=1.7.
                    float outsideX = Mathf.Max(Mathf.Abs(sampleX - worldPos.x) - 0.5f, 0f);
                    float outsideZ = Mathf.Max(Mathf.Abs(sampleZ - worldPos.z) - 0.5f, 0f);
                    // With outerRadius 2 the clip radius is 1.85, so that cell (1.7, 0) is punched
                    // and cell 13 (2.7) is not.
                    punched[xOffset, zOffset] = outsideX * outsideX + outsideZ * outsideZ <= clipRadiusSquared;
                }
            }
            return punched;
        }

        /// <summary>
        /// Looks up a world cell in a mask from BuildPunchedCellMask; any cell outside the mask
        /// returns false instead of throwing.
        /// </summary>
        private static bool IsMaskedCellPunched(
            bool[,] punchedMask,
            int worldCellMinX, int worldCellMinZ,
            int worldX, int worldZ) {
            int xOffset = worldX - worldCellMinX;
            int zOffset = worldZ - worldCellMinZ;
            return xOffset >= 0 && zOffset >= 0
                && xOffset < punchedMask.GetLength(0)
                && zOffset < punchedMask.GetLength(1)
                && punchedMask[xOffset, zOffset];
        }

        /// <summary>
        /// Paints cleared dirt over cells in the world rect whose ground the voxels have removed,
        /// and returns how many were opened.
        /// </summary>
        private int PaintCellsOpenedByVoxel(
            ChunkRenderData data,
            int wcMinX,
            int wcMaxX,
            int wcMinZ,
            int wcMaxZ) {
            Heightmap hm = data.Heightmap;
            if (hm == null || hm.gameObject.name.Contains("lodMesh")) return 0; // LOD carries no paint
            // If the reflected paint method cannot be resolved, nothing is painted.
            EnsureTerrainCompReflection();
            if (_tcPaintClearedMethod == null) return 0;

            Vector3 meshPos = data.MeshObject.transform.position;
            List<float> heights = GetHeightsArray(hm);
            // Cells below sea level are left unpainted.
            float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            TerrainComp paintComp = null;
            int opened = 0;
            for (int worldCellZ = wcMinZ; worldCellZ <= wcMaxZ; worldCellZ++) {
                for (int worldCellX = wcMinX; worldCellX <= wcMaxX; worldCellX++) {
                    Vector3 worldPos = new Vector3(worldCellX + 0.5f, 0f, worldCellZ + 0.5f);
                    // The sea level doubles as the fallback height passed to the heightmap
                    // sampler.
                    float hmY = SampleHeightmapMeshYCached(hm, heights, worldPos, seaLevel);
                    if (hmY < seaLevel) continue;
                    if (!CellGroundRemovedByVoxel(data, heights, meshPos, worldCellX, worldCellZ)) continue;
                    // The terrain compiler is fetched once, on the first opened cell; if none can
                    // be had, 0 is returned.
                    if (paintComp == null) {
                        paintComp = hm.GetAndCreateTerrainCompiler();
                    }
                    if (paintComp == null) return 0;
                    // The owner paints directly; other clients send a paint request.
                    if (paintComp.IsOwner()) PaintDirtCleared(paintComp, worldPos, OpenedCellPaintRadius);
                    else DirtPaintOp.Request(paintComp, worldPos);
                    opened++;
                }
            }
            // Only the owner saves; other clients go through the paint request.
            if (opened > 0 && paintComp.IsOwner()) SaveTerrainComp(paintComp);
            return opened;
        }

        private static bool IsLodHeightmap(Heightmap hm) {
            return hm.gameObject.name.Contains("lodMesh");
        }

        // Re-evaluates every cell in the rect: replaced cells get a heightmap hole,
        // crater cells are tracked by world key and mirrored onto the LOD heightmaps.
        private int RefreshCellOwnership(ChunkRenderData data, CellRect rect) {
            // Missing chunk, missing heightmap or an empty rect changes nothing.
            if (data.Chunk == null || data.Heightmap == null || rect.IsEmpty) return 0;
            Heightmap hm = data.Heightmap;
            List<float> heights = GetHeightsArray(hm);
            // The heightmap has width+1 corner heights per row, so a complete list holds stride
            // squared values.
            int stride = hm.m_width + 1;
            if (heights == null || heights.Count < stride * stride) return 0;

            Vector3 meshPos = data.MeshObject.transform.position;
            int originX = Mathf.RoundToInt(meshPos.x);
            int originY = Mathf.RoundToInt(meshPos.y);
            int originZ = Mathf.RoundToInt(meshPos.z);
            float hmY = hm.transform.position.y;
            int count = 0;
            int minChangedCx = int.MaxValue, maxChangedCx = int.MinValue;
            int minChangedCz = int.MaxValue, maxChangedCz = int.MinValue;
            _craterChanges.Clear();
            for (int cz = rect.MinZ; cz <= rect.MaxZ; cz++) {
                for (int cx = rect.MinX; cx <= rect.MaxX; cx++) {
                    // Flags are stored 64 cells per row, so cells must be in 0..63.
                    int idx = cz * 64 + cx;
                    bool replaced = IsCellReplaced(data.Chunk, heights, stride, hmY, originY, cx, cz);
                    // The crater test runs only for replaced cells, so a cell that stops being
                    // replaced also stops being a crater.
                    bool crater = replaced && IsCraterCell(data, heights, stride, hmY, cx, cz);
                    if (crater != data.CellCrater[idx]) {
                        data.CellCrater[idx] = crater;
                        // Crater cells are tracked in world coordinates so LOD heightmaps covering
                        // other extents can find them.
                        long key = ChunkKey(originX + cx, originZ + cz);
                        if (crater) _craterCells.Add(key); else _craterCells.Remove(key);
                        _craterChanges.Add(key);
                    }
                    // Only a change in the replaced verdict punches or fills a heightmap hole and
                    // widens the changed box.
                    if (replaced == data.CellReplaced[idx]) continue;
                    data.CellReplaced[idx] = replaced;
                    HolePunchSystem.SetCell(hm, cx, cz, replaced);
                    count++;
                    if (cx < minChangedCx) minChangedCx = cx;
                    if (cx > maxChangedCx) maxChangedCx = cx;
                    if (cz < minChangedCz) minChangedCz = cz;
                    if (cz > maxChangedCz) maxChangedCz = cz;
                }
            }
            // LOD holes are synced once for the whole batch of crater changes.
            if (_craterChanges.Count > 0) ApplyLodHoles(_craterChanges);
            if (count > 0) {
                // The heightmap is poked once per refresh, and grass is reset over the box of
                // changed cells; the box is set only when count > 0.
                hm.Poke(false);
                ResetGrassOverCells(originX, originZ, minChangedCx, maxChangedCx, minChangedCz, maxChangedCz);
            }
            if (VerboseLogs) {
                int replacedTotal = 0;
                // The total replaced count is computed only for the log.
                for (int i = 0; i < data.CellReplaced.Length; i++) {
                    if (data.CellReplaced[i]) replacedTotal++;
                }
                DebugLog($"[cells] hm={hm.gameObject.name} replaced={replacedTotal} changed={count}");
            }
            return count;
        }

        // Grass placement ignores voxel edits, so the grass is rebuilt over the
        // cells whose verdict changed.
        private static void ResetGrassOverCells(
            int originX, int originZ,
            int minChangedCx, int maxChangedCx,
            int minChangedCz, int maxChangedCz) {
            if (ClutterSystem.instance == null) return;
            // Centre of the changed cell box in world space; e.g. origin 0 with cells 10..13 by
            // 20..21 gives (12, 21).
            Vector3 center = new Vector3(
                originX + (minChangedCx + maxChangedCx + 1) * 0.5f, 0f,
                originZ + (minChangedCz + maxChangedCz + 1) * 0.5f);
            float halfX = (maxChangedCx - minChangedCx + 1) * 0.5f;
            float halfZ = (maxChangedCz - minChangedCz + 1) * 0.5f;
            // Half the box diagonal plus 0.5; for that box sqrt(4+1)+0.5, about 2.74.
            float radius = Mathf.Sqrt(halfX * halfX + halfZ * halfZ) + 0.5f;
            ClutterSystem.instance.ResetGrass(center, radius);
        }

        // A heightmap cell is "replaced" once any of its four corner columns holds
        // an altered voxel in the band one unit around the cell's heightmap surface.
        // Cell (cx, cz) covers local X [cx, cx+1] × Z [cz, cz+1].
        private static bool IsCellReplaced(VoxelChunk chunk, List<float> heights, int stride, float hmY, int originY, int cx, int cz) {
            // Corner heights are stored relative to the heightmap transform, so hmY turns them
            // into world heights.
            float h00 = heights[cz * stride + cx] + hmY;
            float h10 = heights[cz * stride + cx + 1] + hmY;
            float h01 = heights[(cz + 1) * stride + cx] + hmY;
            float h11 = heights[(cz + 1) * stride + cx + 1] + hmY;
            float minH = Mathf.Min(Mathf.Min(h00, h10), Mathf.Min(h01, h11));
            float maxH = Mathf.Max(Mathf.Max(h00, h10), Mathf.Max(h01, h11));
            // Band from one unit under the lowest corner to one unit above the highest, clamped to
            // 0..64; e.g. corners 10.2..11.7 with originY 0 scan y 10..12.
            int minYLocal = Mathf.Max(0, Mathf.CeilToInt(minH - 1f - originY));
            int maxYLocal = Mathf.Min(64, Mathf.FloorToInt(maxH + 1f - originY));
            for (int vy = minYLocal; vy <= maxYLocal; vy++) {
                if (chunk.IsAltered(cx, vy, cz) || chunk.IsAltered(cx + 1, vy, cz)
                    || chunk.IsAltered(cx, vy, cz + 1) || chunk.IsAltered(cx + 1, vy, cz + 1)) {
                    return true;
                }
            }
            return false;
        }

        // A cell is a crater when the voxel surface at any of its corners sits
        // more than half a unit below the heightmap surface there.
        private static bool IsCraterCell(ChunkRenderData data, List<float> heights, int stride, float hmY, int cx, int cz) {
            for (int corner = 0; corner < 4; corner++) {
                // corner bits give offsets (0,0), (1,0), (0,1), (1,1).
                int vx = cx + (corner & 1);
                int vz = cz + (corner >> 1);
                float heightmapY = heights[vz * stride + vx] + hmY;
                if (VoxelTopSurfaceY(data, vx, vz, heightmapY) < heightmapY - CraterMinDepth) return true;
            }
            return false;
        }

        /// <summary>
        /// Finds where the column's field crosses zero from solid to air, scanning from the top.
        /// </summary>
        private static float VoxelTopSurfaceY(ChunkRenderData data, int vx, int vz, float fallbackY) {
            VoxelChunk chunk = data.Chunk;
            int originY = Mathf.RoundToInt(data.MeshObject.transform.position.y);
            // A solid top sample puts the surface at the chunk's top.
            if (chunk.Get(vx, 64, vz).Value < 0f) return originY + 64;
            for (int vy = 63; vy >= 0; vy--) {
                float value = chunk.Get(vx, vy, vz).Value;
                if (value >= 0f) continue;
                float above = chunk.Get(vx, vy + 1, vz).Value;
                // Linear zero crossing between the first solid sample and the one above; e.g.
                // -0.25 under 0.75 gives vy + 0.25.
                return originY + vy + value / (value - above);
            }
            // A column with no solid sample falls back to the given height.
            return fallbackY;
        }
        private static bool IsColumnReplaced(ChunkRenderData data, int vx, int vz) {
            // A voxel column is a corner shared by up to four cells; it counts as
            // replaced if any of them is.
            for (int cz = vz - 1; cz <= vz; cz++) {
                for (int cx = vx - 1; cx <= vx; cx++) {
                    // Cells outside 0..63 are skipped, so edge columns consult only the cells that
                    // exist.
                    if (cx < 0 || cz < 0 || cx >= 64 || cz >= 64) continue;
                    if (data.CellReplaced[cz * 64 + cx]) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the heightmap height for an untouched column and the voxel surface once a
        /// neighbouring cell is replaced.
        /// </summary>
        private static float ColumnTopY(ChunkRenderData data, int vx, int vz, float heightmapY) {
            if (!IsColumnReplaced(data, vx, vz)) return heightmapY;
            return VoxelTopSurfaceY(data, vx, vz, heightmapY);
        }

        /// <summary>
        /// Splits a cell key into world X from the high 32 bits and world Z from the low 32 bits.
        /// </summary>
        private static void DecodeCellKey(long key, out int worldX, out int worldZ) {
            worldX = (int)(key >> 32);
            worldZ = (int)(key & 0xFFFFFFFFL);
        }

        // An LOD cell is a hole when any world cell under its footprint is a crater.
        private bool LodCellHasCrater(Heightmap lod, int x, int z) {
            // The LOD cell's world corner is the heightmap position, minus half its world size,
            // plus the cell index times m_scale.
            float half = lod.m_width * lod.m_scale * 0.5f;
            Vector3 pos = lod.transform.position;
            int originX = Mathf.FloorToInt(pos.x - half + x * lod.m_scale);
            int originZ = Mathf.FloorToInt(pos.z - half + z * lod.m_scale);
            // A span of ceil(m_scale) world cells each way is checked; with scale 4 that is 16
            // cells.
            int span = Mathf.CeilToInt(lod.m_scale);
            for (int dz = 0; dz < span; dz++) {
                for (int dx = 0; dx < span; dx++) {
                    if (_craterCells.Contains(ChunkKey(originX + dx, originZ + dz))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the LOD cell's hole to match the crater set, and returns true only when it had to
        /// change.
        /// </summary>
        private bool SyncLodCell(Heightmap lod, int x, int z) {
            bool wanted = LodCellHasCrater(lod, x, z);
            if (wanted == HolePunchSystem.IsHole(lod, x, z)) return false;
            HolePunchSystem.SetCell(lod, x, z, wanted);
            return true;
        }

        private void ApplyLodHoles(List<long> cellKeys) {
            // Every LOD heightmap covering a changed cell re-syncs that cell's hole.
            foreach (Heightmap lod in Heightmap.GetAllHeightmaps()) {
                // Only heightmaps whose object name marks them as LOD meshes are synced.
                if (!IsLodHeightmap(lod)) continue;
                bool changed = false;
                foreach (long key in cellKeys) {
                    int worldX;
                    int worldZ;
                    DecodeCellKey(key, out worldX, out worldZ);
                    int nodeX;
                    int nodeZ;
                    // Changed cells that this LOD heightmap does not cover are skipped.
                    if (!TryWorldToHeightmapCell(lod,
                            new Vector3(worldX + 0.5f, 0f, worldZ + 0.5f), out nodeX, out nodeZ)) continue;
                    changed |= SyncLodCell(lod, nodeX, nodeZ);
                }
                // Each LOD heightmap is poked at most once, and only if one of its cells changed.
                if (changed) lod.Poke(false);
            }
        }

    }
}
