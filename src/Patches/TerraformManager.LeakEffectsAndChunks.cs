/*
 * Keeps the visual and audio effects of leaking water in step with the stream solver's falls and
 * the recorded leak openings, and adds the chunk helpers that reconcile a built chunk with its
 * stored zone state. Each refresh method fills a set of keys that are alive this pass, creates or
 * moves one object per key, then destroys dictionary entries whose key was not seen. _aliveVfxKeys
 * and _staleVfxKeys are scratch sets shared by these refreshes, so one refresh must finish before
 * another starts. Game assets are looked up lazily, once, through TryLoadPrefabs. Debug helpers
 * log hole and opening state and place coloured cubes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Terraform.Assets;
using Terraform.Network;
using Terraform.Water;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        /// <summary>
        /// Keeps one particle emitter per fall column. When the material is missing, no key is
        /// marked alive, so the cleanup pass below destroys every existing emitter. A second fall
        /// in the same column is skipped, so the first one listed sets position and lifetime.
        /// </summary>
        private void RefreshFallEmitters()
        {
            _aliveFallKeys.Clear();
            Material fallMaterial = GetFallParticleMaterial();
            foreach (WaterStreamFall fall in _streamSolver.Falls)
            {
                // Packs X into the upper 32 bits and Z into the lower 32; casting Z to uint stops
                // a negative Z from sign-extending over the X bits, e.g. X=3, Z=-1 gives
                // 0x00000003FFFFFFFF.
                long key = ((long)fall.X << 32) | (uint)fall.Z;
                if (fallMaterial == null || !_aliveFallKeys.Add(key))
                {
                    continue;
                }
                // The null check also catches an emitter Unity has destroyed while its entry
                // stayed in the dictionary, which is then replaced.
                if (!_fallEmitters.TryGetValue(key, out ParticleSystem emitter) || emitter == null)
                {
                    emitter = CreateFallEmitter(fallMaterial);
                    _fallEmitters[key] = emitter;
                }
                emitter.transform.position = WaterStreamSolver.Center(fall.X, fall.Z, fall.TopY);
                ParticleSystem.MainModule main = emitter.main;
                // Lifetime follows the drop height, so particles last about as long as it takes
                // them to fall from TopY to BottomY.
                main.startLifetime = FallLifetime(fall.TopY - fall.BottomY);
            }
            // Stale keys are gathered first and removed in a second loop because removing from a
            // dictionary while enumerating it throws.
            _staleVfxKeys.Clear();
            foreach (var entry in _fallEmitters)
            {
                if (!_aliveFallKeys.Contains(entry.Key) || entry.Value == null)
                {
                    _staleVfxKeys.Add(entry.Key);
                }
            }
            foreach (long key in _staleVfxKeys)
            {
                if (_fallEmitters[key] != null)
                {
                    Destroy(_fallEmitters[key].gameObject);
                }
                _fallEmitters.Remove(key);
            }
        }
        /// <summary>
        /// Builds a world-space stretched-particle emitter; it is stopped and cleared while it is
        /// configured, and Play at the end starts emission.
        /// </summary>
        private static ParticleSystem CreateFallEmitter(Material material)
        {
            var go = new GameObject("TerraformStreamFall");
            var emitter = go.AddComponent<ParticleSystem>();
            emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = emitter.main;
            // World space leaves particles already emitted where they are when RefreshFallEmitters
            // later moves the emitter's transform.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = FallStartSpeed;
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startColor = new Color(1f, 1f, 1f, 0.8f);
            main.gravityModifier = 1f;
            main.maxParticles = FallMaxParticles;
            ParticleSystem.EmissionModule emission = emitter.emission;
            emission.rateOverTime = FallParticleRate;
            ParticleSystem.ShapeModule shape = emitter.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Rotating 90 degrees about X makes the thin 0.01 axis vertical, so the box becomes a
            // flat FallWidth square whose local forward, the emission direction, points down.
            shape.rotation = new Vector3(90f, 0f, 0f);
            shape.scale = new Vector3(FallWidth, FallWidth, 0.01f);
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode with a small velocityScale draws each particle as a streak along its
            // velocity.
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.08f;
            renderer.lengthScale = 1f;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            emitter.Play();
            return emitter;
        }
        /// <summary>
        /// Solves height = t + g·t²/2 for t, which is the fall time for an initial downward speed
        /// of 1; e.g. g=9.81 and height 4 gives (−1+√79.48)/9.81 ≈ 0.81 s. A negative height is
        /// clamped to 0, which gives a lifetime of 0.
        /// </summary>
        private static float FallLifetime(float height)
        {
            float gravity = Physics.gravity.magnitude;
            return (-1f + Mathf.Sqrt(1f + 2f * gravity * Mathf.Max(0f, height))) / gravity;
        }
        /// <summary>
        /// Places one water-surface effect per leak opening, keyed on a 1-unit grid, so openings
        /// that round to the same grid cell share one instance. When the prefab is missing, nothing
        /// is marked alive and every existing instance is destroyed.
        /// </summary>
        private void RefreshLeakTopVfx(float waterY)
        {
            GameObject prefab = GetVfxWaterSurfacePrefab();
            _aliveVfxKeys.Clear();
            foreach (Vector3 opening in _leakOpenings)
            {
                long key = VfxKey(opening.x, opening.z, 1f);
                if (prefab == null || !_aliveVfxKeys.Add(key))
                {
                    continue;
                }
                var surface = new Vector3(opening.x, waterY + 0.02f, opening.z);
                if (_leakTopVfx.TryGetValue(key, out GameObject instance) && instance != null)
                {
                    instance.transform.position = surface;
                }
                else
                {
                    GameObject spawned = Instantiate(prefab, surface, Quaternion.identity);
                    spawned.name = "TerraformLeakTopVfx";
                    StripNetworkComponents(spawned);
                    _leakTopVfx[key] = spawned;
                }
            }
            DestroyStaleVfx(_leakTopVfx);
        }
        /// <summary>
        /// Keeps one anchor per landing cell of LandingVfxSpacing for falls that drop at least
        /// LandingVfxMinFall, so nearby landings share one anchor. A splash fires only when a new
        /// anchor is made for a key never splashed before, and at most once per pass.
        /// </summary>
        private void RefreshLandingAnchors()
        {
            _aliveVfxKeys.Clear();
            bool splashFiredThisPass = false;
            foreach (WaterStreamFall fall in _streamSolver.Falls)
            {
                if (fall.TopY - fall.BottomY < LandingVfxMinFall)
                {
                    continue;
                }
                Vector3 landing = WaterStreamSolver.Center(fall.X, fall.Z, fall.BottomY);
                long key = VfxKey(landing.x, landing.z, LandingVfxSpacing);
                if (!_aliveVfxKeys.Add(key))
                {
                    continue;
                }
                if (_landingAnchors.TryGetValue(key, out GameObject anchor) && anchor != null)
                {
                    anchor.transform.position = landing;
                }
                else
                {
                    _landingAnchors[key] = CreateLandingAnchor(landing);
                    // Add runs before the per-pass check, so a key whose splash is held back this
                    // pass is still recorded and never splashes later. _firedSplashKeys outlives
                    // anchor removal, so a landing that comes back does not splash again.
                    if (_firedSplashKeys.Add(key) && !splashFiredThisPass)
                    {
                        FireSplash(landing);
                        splashFiredThisPass = true;
                    }
                }
            }
            DestroyStaleVfx(_landingAnchors);
        }
        /// <summary>
        /// The foam is a child at local zero, so moving the anchor moves the foam, and destroying
        /// the anchor in DestroyStaleVfx also removes the foam.
        /// </summary>
        private GameObject CreateLandingAnchor(Vector3 landing)
        {
            var anchor = new GameObject("TerraformStreamLanding");
            anchor.transform.position = landing;
            GameObject foamPrefab = GetVfxWaterSurfacePrefab();
            if (foamPrefab != null)
            {
                GameObject foam = Instantiate(foamPrefab, anchor.transform);
                foam.transform.localPosition = Vector3.zero;
                foam.name = "LandingFoam";
                StripNetworkComponents(foam);
            }
            return anchor;
        }
        /// <summary>
        /// Drives one looping 3D AudioSource for every fall that drops at least 1.5 units;
        /// UpdateStreamAudioPosition moves it to the nearest of those falls. The source is
        /// destroyed when no fall qualifies and created only when none exists.
        /// </summary>
        private void RefreshStreamAudio()
        {
            _audibleFalls.Clear();
            foreach (WaterStreamFall fall in _streamSolver.Falls)
            {
                if (fall.TopY - fall.BottomY >= 1.5f)
                {
                    _audibleFalls.Add(fall);
                }
            }
            if (_audibleFalls.Count == 0)
            {
                if (_streamAudio != null)
                {
                    Destroy(_streamAudio.gameObject);
                }
                _streamAudio = null;
                return;
            }
            // An existing source is kept as it is; _audibleFalls has already been rebuilt above,
            // so the next position update uses the current falls.
            if (_streamAudio != null)
            {
                return;
            }
            AudioClip clip = GetWaterfallClip();
            // TryLoadPrefabs runs only once, so a clip that failed to load stays null and no
            // source is made on later calls either.
            if (clip == null)
            {
                return;
            }
            _streamAudio = new GameObject("TerraformStreamAudio").AddComponent<AudioSource>();
            _streamAudio.clip = clip;
            _streamAudio.outputAudioMixerGroup = _sfxMixerGroup;
            _streamAudio.loop = true;
            _streamAudio.spatialBlend = 1f;
            _streamAudio.rolloffMode = AudioRolloffMode.Logarithmic;
            _streamAudio.minDistance = 5f;
            _streamAudio.maxDistance = WaterfallAudioMaxDistance;
            _streamAudio.priority = 64;
            UpdateStreamAudioPosition();
            _streamAudio.Play();
        }
        /// <summary>
        /// For each audible fall, takes the point on its vertical segment closest to the player by
        /// clamping the player's height to the fall's range, then moves the source to the nearest
        /// such point. With a fall from 10 to 4, a player at y=12 hears it from y=10, and a player
        /// at y=6 hears it from y=6.
        /// </summary>
        private void UpdateStreamAudioPosition()
        {
            Player player = Player.m_localPlayer;
            if (_streamAudio == null || player == null)
            {
                return;
            }
            Vector3 listener = player.transform.position;
            Vector3 nearest = Vector3.zero;
            float nearestSqrDistance = float.MaxValue;
            foreach (WaterStreamFall fall in _audibleFalls)
            {
                Vector3 point = WaterStreamSolver.Center(
                    fall.X,
                    fall.Z,
                    Mathf.Clamp(listener.y, fall.BottomY, fall.TopY));
                float sqrDistance = (point - listener).sqrMagnitude;
                if (sqrDistance < nearestSqrDistance)
                {
                    nearest = point;
                    nearestSqrDistance = sqrDistance;
                }
            }
            _streamAudio.transform.position = nearest;
        }
        /// <summary>
        /// Spawns the impact prefab 0.1 above the landing, scaled by LeakSplashScale. The spawned
        /// object is not tracked in any dictionary here.
        /// </summary>
        private void FireSplash(Vector3 landing)
        {
            GameObject prefab = GetFxWaterImpactBigPrefab();
            if (prefab == null)
            {
                return;
            }
            GameObject impact = Instantiate(prefab, landing + Vector3.up * 0.1f, Quaternion.identity);
            impact.name = "TerraformLeakSplash";
            impact.transform.localScale = Vector3.one * LeakSplashScale;
            StripNetworkComponents(impact);
        }
        /// <summary>
        /// Relies on the caller having filled _aliveVfxKeys in the same pass. It removes entries
        /// that were not seen or whose object Unity has already destroyed, in two phases so the
        /// dictionary is not changed while it is enumerated.
        /// </summary>
        private void DestroyStaleVfx(Dictionary<long, GameObject> instances)
        {
            _staleVfxKeys.Clear();
            foreach (var entry in instances)
            {
                if (!_aliveVfxKeys.Contains(entry.Key) || entry.Value == null)
                {
                    _staleVfxKeys.Add(entry.Key);
                }
            }
            foreach (long key in _staleVfxKeys)
            {
                if (instances[key] != null)
                {
                    Destroy(instances[key]);
                }
                instances.Remove(key);
            }
        }
        /// <summary>
        /// Snaps a world position to a grid of the given spacing and packs it like the fall key.
        /// With spacing 2, x=5.2 becomes round(2.6)=3 and x=4.9 becomes round(2.45)=2, so they get
        /// different keys.
        /// </summary>
        private static long VfxKey(float worldX, float worldZ, float spacing)
        {
            int x = Mathf.RoundToInt(worldX / spacing);
            int z = Mathf.RoundToInt(worldZ / spacing);
            return ((long)x << 32) | (uint)z;
        }
        /// <summary>
        /// Destroys every ZNetView in the object and its children, inactive ones included, so
        /// spawned copies keep no network view; Unity's Destroy takes effect at the end of the
        /// frame.
        /// </summary>
        private static void StripNetworkComponents(GameObject go)
        {
            foreach (ZNetView view in go.GetComponentsInChildren<ZNetView>(true))
            {
                if (view != null)
                {
                    Destroy(view);
                }
            }
        }
        /// <summary>
        /// These four getters each trigger the one-time lookup first, so callers may ask for any
        /// asset in any order.
        /// </summary>
        private AudioClip GetWaterfallClip()
        {
            TryLoadPrefabs();
            return _waterfallClip;
        }
        private Material GetFallParticleMaterial()
        {
            TryLoadPrefabs();
            return _fallParticleMaterial;
        }
        private GameObject GetVfxWaterSurfacePrefab()
        {
            TryLoadPrefabs();
            return _vfxWaterSurfacePrefab;
        }
        private GameObject GetFxWaterImpactBigPrefab()
        {
            TryLoadPrefabs();
            return _fxWaterImpactPrefab;
        }
        /// <summary>
        /// The flag is set before the lookups, so a failed lookup is not retried and a missing
        /// asset stays null for the rest of the session. The mixer group and fall material both
        /// come from the impact prefab, so when that prefab is missing both are null too.
        /// </summary>
        private void TryLoadPrefabs()
        {
            if (_prefabLookupAttempted)
            {
                return;
            }
            _prefabLookupAttempted = true;
            _vfxWaterSurfacePrefab = FindPrefabByName("vfx_water_surface");
            _fxWaterImpactPrefab = FindPrefabByName("fx_WaterImpact_Big");
            _waterfallClip = TerraformBundle.Load<AudioClip>(WaterfallClipName);
            _sfxMixerGroup = FindSfxMixerGroup(_fxWaterImpactPrefab);
            if (_sfxMixerGroup == null)
            {
                TerraformPlugin.Log.LogWarning("[leak-vfx] game SFX mixer group not found; stream audio ignores the volume settings");
            }
            _fallParticleMaterial = FindSplashParticleMaterial(_fxWaterImpactPrefab);
            TerraformPlugin.Log.LogInfo(string.Format(
                "[leak-vfx] surface={0} impact={1} audio={2} fallMaterial={3}",
                _vfxWaterSurfacePrefab != null,
                _fxWaterImpactPrefab != null,
                _waterfallClip != null,
                _fallParticleMaterial != null ? _fallParticleMaterial.name : "none"));
        }
        /// <summary>
        /// Returns the mixer group of the first AudioSource in the prefab's hierarchy that has one,
        /// or null if none does.
        /// </summary>
        private static AudioMixerGroup FindSfxMixerGroup(GameObject impactPrefab)
        {
            if (impactPrefab == null)
            {
                return null;
            }
            foreach (AudioSource source in impactPrefab.GetComponentsInChildren<AudioSource>(true))
            {
                if (source.outputAudioMixerGroup != null)
                {
                    return source.outputAudioMixerGroup;
                }
            }
            return null;
        }
        /// <summary>
        /// Prefers the first particle material whose name contains "splash" in any case; otherwise
        /// returns the first non-null material found, and logs each material it inspects.
        /// </summary>
        private static Material FindSplashParticleMaterial(GameObject impactPrefab)
        {
            if (impactPrefab == null)
            {
                return null;
            }
            Material fallback = null;
            foreach (ParticleSystemRenderer renderer in impactPrefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material material = renderer.sharedMaterial;
                if (material == null)
                {
                    continue;
                }
                TerraformPlugin.Log.LogInfo("[leak-vfx] impact particle '" + renderer.name + "' material=" + material.name + " shader=" + material.shader.name);
                if (material.name.IndexOf("splash", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return material;
                }
                if (fallback == null)
                {
                    fallback = material;
                }
            }
            return fallback;
        }
        /// <summary>
        /// Tries the ZNetScene catalogue first. Otherwise it scans every loaded GameObject for a
        /// root object with exactly this name and no valid scene, which excludes instances placed
        /// in loaded scenes.
        /// </summary>
        private static GameObject FindPrefabByName(string name)
        {
            if (ZNetScene.instance != null)
            {
                GameObject catalogued = ZNetScene.instance.GetPrefab(name);
                if (catalogued != null)
                {
                    return catalogued;
                }
            }
            foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (candidate.name == name && candidate.transform.parent == null && !candidate.scene.IsValid())
                {
                    return candidate;
                }
            }
            return null;
        }
        /// <summary>
        /// Destroys every tracked leak effect and the stream audio, then clears the openings and
        /// the solver. _firedSplashKeys is not cleared, so landings that splashed before will not
        /// splash again.
        /// </summary>
        private void DestroyAllWaterLeaks()
        {
            DestroyStreamObject();
            foreach (KeyValuePair<long, GameObject> entry in _leakTopVfx)
            {
                if (entry.Value != null)
                {
                    Destroy(entry.Value);
                }
            }
            _leakTopVfx.Clear();
            foreach (KeyValuePair<long, GameObject> entry in _landingAnchors)
            {
                if (entry.Value != null)
                {
                    Destroy(entry.Value);
                }
            }
            _landingAnchors.Clear();
            foreach (KeyValuePair<long, ParticleSystem> entry in _fallEmitters)
            {
                if (entry.Value != null)
                {
                    Destroy(entry.Value.gameObject);
                }
            }
            _fallEmitters.Clear();
            if (_streamAudio != null)
            {
                Destroy(_streamAudio.gameObject);
            }
            _streamAudio = null;
            _audibleFalls.Clear();
            _leakOpenings.Clear();
            _streamSolver.Clear();
        }
        /// <summary>
        /// Flips the flag and enables or disables the surface mesh renderer of each water entry
        /// present at that moment; entries without a filter or renderer are skipped and not
        /// counted.
        /// </summary>
        private void ToggleHideWater()
        {
            _waterHidden = !_waterHidden;
            int toggled = 0;
            foreach (KeyValuePair<int, WaterRenderData> entry in _waters)
            {
                WaterRenderData data = entry.Value;
                if (data?.SurfaceFilter == null)
                {
                    continue;
                }
                var meshRenderer = data.SurfaceFilter.GetComponent<MeshRenderer>();
                if (meshRenderer == null)
                {
                    continue;
                }
                meshRenderer.enabled = !_waterHidden;
                toggled++;
            }
            TerraformPlugin.Log.LogInfo($"[water-hide] hidden={_waterHidden} renderers={toggled}");
        }
        /// <summary>
        /// The report is logged before the flag flips. Markers are always cleared and are rebuilt
        /// only when the flag turns on.
        /// </summary>
        private void ToggleLeakDebug()
        {
            DumpLeakDebugReport();
            _leakDebugVisible = !_leakDebugVisible;
            ClearLeakDebugMarkers();
            if (_leakDebugVisible)
            {
                BuildLeakDebugMarkers();
            }
            TerraformPlugin.Log.LogInfo($"[leak-debug] markers={_leakDebugVisible}");
        }
        /// <summary>
        /// Logs the player's position and the water level, then the state of every built chunk
        /// whose centre is within 80 units of the player, plus the player's own chunk. It ends with
        /// each opening and fall.
        /// </summary>
        private void DumpLeakDebugReport()
        {
            Player player = Player.m_localPlayer;
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            // Falls back to NavSeaLevel when there is no ZoneSystem, so the report still has a
            // water level to compare against.
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            TerraformPlugin.Log.LogInfo("[leak-debug] ===== REPORT BEGIN =====");
            TerraformPlugin.Log.LogInfo($"[leak-debug] player.pos=({pos.x:F2}, {pos.y:F2}, {pos.z:F2})");
            TerraformPlugin.Log.LogInfo($"[leak-debug] waterY={waterY:F2}");
            if (player != null)
            {
                bool inCavity = IsPlayerInVoxelCavity(pos);
                TerraformPlugin.Log.LogInfo($"[leak-debug] inCavity={inCavity}");
                Heightmap.GetHeight(pos, out float terrainY);
                TerraformPlugin.Log.LogInfo($"[leak-debug] terrainY@player={terrainY:F2}");
            }
            Heightmap playerHm = Heightmap.FindHeightmap(pos);
            int playerHmId = playerHm != null ? playerHm.GetInstanceID() : 0;
            TerraformPlugin.Log.LogInfo($"[leak-debug] playerChunk={(playerHm != null ? playerHm.gameObject.name : "null")} id={playerHmId}");
            foreach (KeyValuePair<int, ChunkRenderData> chunkEntry in _chunks)
            {
                ChunkRenderData data = chunkEntry.Value;
                if (data?.MeshObject == null || data.Heightmap == null)
                {
                    continue;
                }
                Vector3 chunkPos = data.MeshObject.transform.position;
                // Adding 32 moves from the mesh origin to the centre of a 64-unit chunk before
                // measuring the horizontal distance.
                float distX = chunkPos.x + 32f - pos.x;
                float distZ = chunkPos.z + 32f - pos.z;
                float distXZ = Mathf.Sqrt(distX * distX + distZ * distZ);
                // The player's chunk is matched by comparing the dictionary key with the
                // heightmap's instance ID; when no heightmap is under the player, that ID is 0.
                if (distXZ > 80f && chunkEntry.Key != playerHmId)
                {
                    continue;
                }
                DumpChunkLeakState(chunkEntry.Key, data, waterY, distXZ, chunkEntry.Key == playerHmId);
            }
            TerraformPlugin.Log.LogInfo($"[leak-debug] openings={_leakOpenings.Count} streamCells={_streamSolver.Cells.Count} falls={_streamSolver.Falls.Count}");
            foreach (Vector3 opening in _leakOpenings)
            {
                float distX = opening.x - pos.x;
                float distZ = opening.z - pos.z;
                float distXZ = Mathf.Sqrt(distX * distX + distZ * distZ);
                TerraformPlugin.Log.LogInfo($"[leak-debug]   opening=({opening.x:F1},{opening.y:F1},{opening.z:F1}) distXZ={distXZ:F1}");
            }
            foreach (WaterStreamFall fall in _streamSolver.Falls)
            {
                TerraformPlugin.Log.LogInfo($"[leak-debug]   fall cell=({fall.X},{fall.Z}) topY={fall.TopY:F2} bottomY={fall.BottomY:F2}");
            }
            TerraformPlugin.Log.LogInfo("[leak-debug] ===== REPORT END =====");
        }
        /// <summary>
        /// Counts the chunk's dig records by mode, then classifies each punched hole as wet or dry
        /// by the terrain height at the cell centre against waterY. Only the first five holes are
        /// logged one by one.
        /// </summary>
        private void DumpChunkLeakState(int chunkId, ChunkRenderData data, float waterY, float distToPlayer, bool isPlayerChunk)
        {
            Vector3 chunkPos = data.MeshObject.transform.position;
            int ox = Mathf.RoundToInt(chunkPos.x);
            int oy = Mathf.RoundToInt(chunkPos.y);
            int oz = Mathf.RoundToInt(chunkPos.z);
            // History is looked up by the key of the rounded mesh origin, the same key
            // OnZoneStateChanged stores digs under.
            long chunkKey = ChunkKey(ox, oz);
            int otherDigs = 0;
            int surfaceDigs = 0;
            if (_chunkDigHistory.TryGetValue(chunkKey, out List<DigRecord> history))
            {
                foreach (DigRecord rec in history)
                {
                    if (rec.Mode == DigMode.Surface)
                    {
                        surfaceDigs++;
                    }
                    else
                    {
                        otherDigs++;
                    }
                }
            }
            int holes = 0;
            int holeWet = 0;
            int holeDry = 0;
            // The heightmap transform sits at its centre, so half of m_width·m_scale is subtracted
            // to reach the negative corner; with the centre at x=32, width 64 and scale 1, the
            // corner is 0 and cell 10 maps to world x=10.
            float halfWidth = data.Heightmap.m_width * data.Heightmap.m_scale * 0.5f;
            Vector3 hmCenterWorld = data.Heightmap.transform.position;
            float hmNegXWorld = hmCenterWorld.x - halfWidth;
            float hmNegZWorld = hmCenterWorld.z - halfWidth;
            int logged = 0;
            foreach (var (cellX, cellZ) in HolePunchSystem.GetHoles(data.Heightmap))
            {
                holes++;
                int worldX = Mathf.FloorToInt(hmNegXWorld + cellX * data.Heightmap.m_scale);
                int worldZ = Mathf.FloorToInt(hmNegZWorld + cellZ * data.Heightmap.m_scale);
                float terrainHeight;
                Heightmap.GetHeight(new Vector3(worldX + 0.5f, 0f, worldZ + 0.5f), out terrainHeight);
                bool wet = terrainHeight < waterY;
                if (wet)
                {
                    holeWet++;
                }
                else
                {
                    holeDry++;
                }
                if (logged < 5)
                {
                    TerraformPlugin.Log.LogInfo($"[leak-debug]   hole hmCell=({cellX},{cellZ}) world=({worldX},{worldZ}) terrainY={terrainHeight:F2} lake={wet}");
                    logged++;
                }
            }
            string tag = isPlayerChunk ? "[PLAYER]" : "";
            TerraformPlugin.Log.LogInfo($"[leak-debug] chunk id={chunkId} {tag} origin=({ox},{oy},{oz}) distXZ={distToPlayer:F1} holes={holes} (lake={holeWet} land={holeDry}) digs={otherDigs}px+{surfaceDigs}sf");
        }
        /// <summary>
        /// Materials made by MakeDebugMat are runtime objects that are not freed with the cubes, so
        /// they are destroyed here as well to stop them piling up across toggles.
        /// </summary>
        private void ClearLeakDebugMarkers()
        {
            foreach (GameObject marker in _leakDebugMarkers)
            {
                if (marker != null)
                {
                    Destroy(marker);
                }
            }
            _leakDebugMarkers.Clear();
            foreach (Material mat in _leakDebugMats)
            {
                Destroy(mat);
            }
            _leakDebugMats.Clear();
        }
        /// <summary>
        /// Cyan cubes mark holes whose terrain is below water, yellow cubes mark dry holes, and
        /// magenta marks openings (size 0.8) and fall landings (size 0.3). Hole cubes sit 0.5 above
        /// the terrain at the cell centre, using the same cell-to-world mapping as
        /// DumpChunkLeakState.
        /// </summary>
        private void BuildLeakDebugMarkers()
        {
            float waterY = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : NavSeaLevel;
            Material matWet = MakeDebugMat(Color.cyan);
            Material matDry = MakeDebugMat(Color.yellow);
            Material matOpening = MakeDebugMat(Color.magenta);
            _leakDebugMats.AddRange(new[] { matWet, matDry, matOpening });
            foreach (KeyValuePair<int, ChunkRenderData> chunkEntry in _chunks)
            {
                ChunkRenderData data = chunkEntry.Value;
                if (data?.Heightmap == null)
                {
                    continue;
                }
                float halfWidth = data.Heightmap.m_width * data.Heightmap.m_scale * 0.5f;
                Vector3 hmCenterWorld = data.Heightmap.transform.position;
                float hmNegXWorld = hmCenterWorld.x - halfWidth;
                float hmNegZWorld = hmCenterWorld.z - halfWidth;
                foreach (var (cellX, cellZ) in HolePunchSystem.GetHoles(data.Heightmap))
                {
                    int worldX = Mathf.FloorToInt(hmNegXWorld + cellX * data.Heightmap.m_scale);
                    int worldZ = Mathf.FloorToInt(hmNegZWorld + cellZ * data.Heightmap.m_scale);
                    float terrainHeight;
                    Heightmap.GetHeight(new Vector3(worldX + 0.5f, 0f, worldZ + 0.5f), out terrainHeight);
                    bool wet = terrainHeight < waterY;
                    float bedY = terrainHeight + 0.5f;
                    SpawnDebugMarker(worldX + 0.5f, bedY, worldZ + 0.5f, 0.4f, wet ? matWet : matDry);
                }
            }
            foreach (Vector3 opening in _leakOpenings)
            {
                SpawnDebugMarker(opening.x, opening.y, opening.z, 0.8f, matOpening);
            }
            foreach (WaterStreamFall fall in _streamSolver.Falls)
            {
                Vector3 landing = WaterStreamSolver.Center(fall.X, fall.Z, fall.BottomY);
                SpawnDebugMarker(landing.x, landing.y, landing.z, 0.3f, matOpening);
            }
        }
        /// <summary>
        /// The primitive's collider is removed, so the marker has no physics collision; its
        /// renderer casts and receives no shadows.
        /// </summary>
        private void SpawnDebugMarker(float wx, float wy, float wz, float scale, Material mat)
        {
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
            marker.name = "LeakDebugMarker";
            Collider col = marker.GetComponent<Collider>();
            if (col != null)
            {
                Destroy(col);
            }
            marker.transform.position = new Vector3(wx, wy, wz);
            marker.transform.localScale = new Vector3(scale, scale, scale);
            MeshRenderer mr = marker.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _leakDebugMarkers.Add(marker);
        }
        /// <summary>
        /// Uses the first of three shaders that Shader.Find locates, and also writes _Color when
        /// the shader has it, so the tint applies to either kind of shader.
        /// </summary>
        private static Material MakeDebugMat(Color color)
        {
            var mat = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Hidden/Internal-Colored"))
            {
                color = color
            };
            if (mat.HasProperty("_Color"))
            {
                mat.SetColor("_Color", color);
            }
            return mat;
        }
        /// <summary>
        /// Maps a zone index to its chunk's corner by taking the zone centre at index·64 and
        /// subtracting 32; zone (1,−2) gives ChunkKey(32, −160).
        /// </summary>
        public static long ChunkKeyOfZone(int zoneX, int zoneZ)
        {
            return ChunkKey(zoneX * 64 - 32, zoneZ * 64 - 32);
        }
        /// <summary>
        /// Reads x from the upper 32 bits and z from the lower 32 bits of the key, and adds 32 to
        /// each to move from the chunk corner to its centre.
        /// </summary>
        private static Vector3 ZoneCenterOf(long chunkKey, float y)
        {
            return new Vector3(
                (int)(chunkKey >> 32) + 32,
                y,
                (int)chunkKey + 32);
        }
        /// <summary>
        /// Scans every chunk in order, and matches only entries that have both a heightmap and a
        /// mesh object.
        /// </summary>
        private ChunkRenderData FindChunk(long chunkKey)
        {
            foreach (ChunkRenderData data in _chunks.Values)
            {
                if (data?.Heightmap != null
                    && data.MeshObject != null
                    && data.ChunkKey == chunkKey)
                {
                    return data;
                }
            }
            return null;
        }
        /// <summary>
        /// A chunk counts as built only if it is found and its heightmap's instance ID is not
        /// waiting in _pendingBuildHash.
        /// </summary>
        private bool TryGetBuiltChunk(long chunkKey, out ChunkRenderData data)
        {
            data = FindChunk(chunkKey);
            return data != null && !_pendingBuildHash.ContainsKey(data.Heightmap.GetInstanceID());
        }
        /// <summary>
        /// A stored height of exactly 0 is treated as unset, so a zone at height 0 reports false
        /// just as a missing zone does.
        /// </summary>
        private static bool TryGetZoneTerrainHeight(long chunkKey, out float terrainHeight)
        {
            terrainHeight = 0f;
            if (!VoxelZone.TryGet(chunkKey, out VoxelZone zone))
            {
                return false;
            }
            ZoneState state = zone.ReadState();
            if (state == null || state.TerrainHeight == 0f)
            {
                return false;
            }
            terrainHeight = state.TerrainHeight;
            return true;
        }
        /// <summary>
        /// Picks one of three paths: reset to the stored zone state, seed intact voxels when there
        /// is no state but a voxel chunk exists, or otherwise only rebuild the mesh and skip the
        /// refresh and leak recalculation. Queued digs are flushed last on every path, after the
        /// chunk has reached its state.
        /// </summary>
        private void BuildChunk(ChunkRenderData data)
        {
            VoxelZone.TryGet(data.ChunkKey, out VoxelZone zone);
            ZoneState state = zone != null ? zone.ReadState() : null;
            if (state != null)
            {
                ResetToZoneState(data, state, zone);
            }
            else if (data.Chunk != null)
            {
                SeedIntactVoxels(data);
            }
            else
            {
                RebuildMesh(data);
                zone?.FlushQueuedDigs();
                return;
            }
            RefreshChunkAfterStateChange(data);
            RefreshWaterLeaks();
            zone?.FlushQueuedDigs();
        }
        /// <summary>
        /// Ignores events from a zone object that is no longer the one registered for its key. Dig
        /// history is recorded even when the chunk is not yet built, so the debug report can count
        /// digs for it.
        /// </summary>
        public void OnZoneStateChanged(VoxelZone zone)
        {
            if (!VoxelZone.TryGet(zone.ChunkKey, out VoxelZone live) || live != zone)
            {
                return;
            }
            ZoneState state = zone.ReadState();
            if (state == null)
            {
                return;
            }
            _chunkDigHistory[zone.ChunkKey] = state.Digs;
            if (!TryGetBuiltChunk(zone.ChunkKey, out ChunkRenderData data))
            {
                return;
            }
            _undergroundPaved.TryGetValue(data.ChunkKey, out var liveUndergroundPaved);
            // Skips the reset when the terrain height window, the voxels and the underground paint
            // all already match, which avoids a needless rebuild and leak refresh.
            if (WindowOf(state, data) == data.TerrainHeight
                && state.SameVoxelsAs(data.Chunk)
                && state.SamePaintAs(liveUndergroundPaved))
            {
                return;
            }
            ResetToZoneState(data, state, zone);
            RefreshChunkAfterStateChange(data);
            RefreshWaterLeaks();
        }
        /// <summary>
        /// Uses the state's terrain height unless it is 0, which is treated as unset, in which case
        /// the chunk keeps its own height.
        /// </summary>
        private static float WindowOf(ZoneState state, ChunkRenderData data)
        {
            return state.TerrainHeight != 0f ? state.TerrainHeight : data.TerrainHeight;
        }
    }
}
