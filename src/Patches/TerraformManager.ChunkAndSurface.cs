using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Terraform.Configs;
using Terraform.Network;
using UnityEngine;
using UnityEngine.Audio;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        public static TerraformManager Instance;
        /// <summary>
        /// This is keyed by the heightmap's Unity instance id, not by ChunkKey. ChunkKey is stored
        /// on each entry.
        /// </summary>
        private Dictionary<int, ChunkRenderData> _chunks;
        private bool _persistenceLoaded;
        private bool _saveSubscribed;
        private float _scanTimer;

        private const float ScanInterval = 1f;

        // Margin above a chunk's 32 m terraform band within which the chunk's own voxel
        // air also counts as "underground", so crouching at a dug hole falls through
        // instead of bouncing on the chunk's flat meadow ceiling.
        internal const float UndergroundEnterMarginY = 1f;

        // Perlin noise parameters (same space as native heightmap)
        private const float NoiseFrequency = 0.12f;
        private const float NoiseAmplitude = 0.03f;
        private const float NoiseOffset = 137.42f;

        // Crater shape multipliers (relative to craterRadius):
        //   Outer edge is raised (positive Y) and Perlin-perturbed so the hole stays
        //   visible from a distance regardless of lateral noise displacement.
        //   Interior uses negative Y to form a protruding rim.
        private const float OuterRadiusMultiplier = 1.55f;

        // Inner crater (the bowl - lowest point)
        private const float BowlRadiusMultiplier = 0.65f;

        // Shelf: intermediate level between bowl and natural terrain (negative Y, subtle step).
        private const float ShelfDepthMultiplier = 0.2f;

        // Extra distance past OuterRadiusMultiplier over which ShapeDifferentialFactor smoothly
        // decays back to zero, so the normal-map effect fades out rather than ending at a hard edge.
        private const float RimFeatherExtra = 1f;

        // Bowl depth below (positive) base level at the center.
        private const float BowlDepthMultiplier = 0.5f;

        // Pure cosine falloff: zero slope at the bowl edge (no internal seam) and at the shelf
        // edge (rim at each distance has a single height, so horizon gets one smooth arc).
        private const float BowlFalloffExponent = 2f;

        // Wall-normal length for the seam probe (in meters).
        // Must be comfortably less than min wall thickness, otherwise the probe lands inside
        // the adjacent chunk's heightmap where the modification exists - reading from a
        // carved point instead of native terrain, which produces the same displacement at
        // both level AND cliff samples and cancels the differential.
        private const float SeamProbeDepth = 0.4f;

        // Raise radius is narrower than the dig outer radius so a raise/lower pair doesn't
        // overlap into a continuous ring of changes between the two craters.
        private const float RaiseRadiusMultiplier = 0.5f;

        // --- Pickaxe crater (tight variant) ---
        private const float PickaxeRadius = 1.1f;
        private const float PickaxeNoiseFrequency = 0.6f;
        private const float PickaxeNoiseAmplitude = 0.35f;
        private const float PickaxeHeightMultiplier = 1f;
        // Walls over a pit: stay lowered until this height above the pit bottom, then a
        // smooth 45-degree funnel climbs up and merges into natural terrain.
        private const float OpenHoleFunnelHeight = 1.5f;
        private const float OpenHoleFunnelSlope = 1f; // rise per horizontal meter: 1 = 45 deg

        // Smooth tool: world-aligned box average that operates on the current heightmap
        // (outer + inner). Each level applies a maximum step so double-tapping never
        // overshoots past the mean. SDF cutout prevents writing through surface voxels.
        private const float SmoothRadius = 3f;
        private const float SmoothPower = 3f;
        private const float SmoothMaxStep = 0.5f;
        private const float LevelMaxStep = 8f;
        private const float SdfBias = 0.05f;

        // Reject ground ops on near-vertical hits (walls).
        private const float GroundOpNormalMinY = 0.5f;

        // Free-standing punch bleed and paint-only flatten cells.
        private const float ExtendedPunchBleed = 2f;
        private const float OpenedCellPaintRadius = 1f;

        // Terraform chunks still expose 64 interior quad layers (65x65 samples), but only
        // the first usable layer is the true floor. Transvoxel sentinel seams live at
        // vertices 0 and 64, so floor-touching digs must be capped before that boundary.
        // The top edge remains reachable for Shift+raise.
        private const int FloorSentinelLayers = 1;

        // First writable voxel layer above the global mesh floor sentinel.
        private const int GlobalBedrockY = 0;

        /// <summary>
        /// Known-dig lookups use a 4 m XZ circle and a ±24 m vertical band.
        /// </summary>
        private const float KnownDigXZSearchRadius = 4f;
        private const float KnownDigYSearchRadius = 24f;

        /// <summary>
        /// Local Y layers below this value are never dug. The result is never less than the
        /// sentinel layer. With a sentinel of 1 and bedrock at 0: origin 0 gives 1, origin -10
        /// gives 11 (everything below world Y 1), and origin 20 gives 1.
        /// </summary>
        private static int ProtectedYLocalExclusive(int chunkOriginY) =>
            Mathf.Max(FloorSentinelLayers, GlobalBedrockY + FloorSentinelLayers - chunkOriginY);

        private static bool VerboseLogs =>
            ModConfig.DebugMode != null && ModConfig.DebugMode.Value;
        private static void DebugLog(string message)
        {
            if (!VerboseLogs) return;
            TerraformPlugin.Log.LogInfo(message);
        }
        /// <summary>
        /// Packs X into the high 32 bits and Z into the low 32. Z is cast to uint so a negative Z
        /// cannot sign-extend across the high half. For example, (-32, 32) gives
        /// 0xFFFFFFE0_00000020. Without the cast, every negative Z would flip all of X's bits and
        /// collide with other keys.
        /// </summary>
        private static long ChunkKey(int chunkOriginX, int chunkOriginZ) =>
            ((long)chunkOriginX << 32) ^ (uint)chunkOriginZ;
        private static MethodInfo _saveMethod;
        private static FieldInfo _heightsField;
        private static MethodInfo _tcPaintClearedMethod;
        private UnityEngine.CapsuleCollider _ignoredPlayerCol;
        private Player _cachedPlayer;
        private UnityEngine.CapsuleCollider _cachedPlayerCol;
        private bool _digBlockedWarned;
        /// <summary>
        /// Seconds after which a chunk is built even if its heights are still changing.
        /// </summary>
        private const float BuildStabilizeTimeout = 8f;
        private static FieldInfo _materialInstanceField;
        private static FieldInfo _paintMaskField;
        private static FieldInfo _cornerBiomesField;
        private static FieldInfo _renderMeshField;

        // Raise and Shift+raise (world-plane plateau) may lift up to 4 m.
        private const float RaiseLiftMaxRise = 4f;
        private const float RaiseLiftClearance = 0.05f;
        // Ring/bowl samples this close in XZ to the cast hit belong to the on-surface pad, not a narrow wall.
        private const float PlacementSurfaceMatchXZ = 0.05f;

        // Gravity finder: climb back toward the surface when inside deep cave air.
        private const float CeilingProbeHeight = 64f;
        private const float CeilingProbeClearance = 0.3f;

        private const float HoeRaiseRadiusScale = 0.75f;
        private const float HoeRaiseHeightScale = 0.6f;

        // Highest terrain/piece surface under the last Raise cast (if any).
        private Vector3 _placementSurfacePoint;
        private bool _hasPlacementSurface;

        // Debug visualization
        private Dictionary<int, GameObject> _debugGrids;
        private bool _showDebugGrid;
        private Dictionary<int, GameObject> _debugChunkWalls;
        private Material _debugChunkWallMaterial;
        private bool _debugMagenta;
        private Material _debugMaterial;
        private bool _debugNoNormalMap;
        private bool _debugHideHeightmaps;
        private GameObject _navOverlay;
        private bool _navOverlayOn;
        private Material _navOverlayMat;

        // A chunk holds 65x65 interior samples at the same 1 m world stride used everywhere else.
        private const int PaintLatticeSize = 65;
        /// <summary>
        /// 32 bands of 2 m cover 64 m, the full height of a chunk window.
        /// </summary>
        private const int PaintBandHeight = 2;
        private const int PaintBandCount = 32;
        private const float UndergroundPaintVerticalReach = 1.5f;
        private const float UndergroundAirProbe = 0.5f;
        private const byte UndergroundMaskAlpha = 255;
        // Terraform's own material array is two submeshes - surface at 0, underground at 1.
        // Data restyle gets distinct render passes by appending paint-band submeshes.
        private const int SurfaceSubmesh = 0;
        private const int UndergroundSubmesh = 1;
        private const int WaterShadedSubmesh = 2;
        private const int FirstPaintBandSubmesh = 3;
        private const byte UndergroundDirt = 255;

        private const float StoneDropScatter = 0.3f;
        private const string StonePrefabName = "Stone";
        private const string StoneBalanceKey = "Terraform.StoneBalance";
        private const float CraterMinDepth = 0.5f;
        private const float UndergroundProbeUp = 0.5f;
        private const float SolidAboveScanStep = 1f;
        private const float AirScanStep = 0.05f;
        private const float BuriedSdfMax = -0.05f;
        private const float SeedSurfaceValue = 0.001f;
        private static bool _materialDumped;
        // The renderer reuses one instance for every chunk. Per-chunk colors need
        // per-chunk blocks; binding a renderer-level material color here would tint
        // the whole playable zone.
        private static MaterialPropertyBlock _terrainRendererProperties;
        private const float DryWaterLevel = -10000f;
        private bool _waterHidden;

        private const float RimLinkWidth = 1f;
        private const float RimLinkCost = 8f;
        private const float RimLinkMaxSnapY = 1f;
        private const float RimLinkTopSampleSlack = 1f;
        private const float RimLinkFloorProbeUp = 1f;
        private const float RimLinkFloorProbe = 64f;
        private const float RimLinkFloorSample = 2f;
        private const float RimLinkMinFloorNormalY = 0.5f;
        private const int RimLinkLandingColumns = 3;
        private const float RimLinkLandingStep = 0.5f;
        private const float RimLinkMinDrop = 0.6f;
        private const float RimLinkClearance = 1f;

        private const float NavDirtyDebounce = 1f;
        private const float NavDirtyMargin = 1f;
        private bool _navDirty;
        private Rect _navDirtyArea;
        private float _navDirtySince;
        private const float NavSeaLevel = 30f;
        private const float NavSeaLevelTolerance = 1f;
        private Dictionary<int, WaterRenderData> _waters;
        private bool _propagatingFlood;
        /// <summary>
        /// A 0.5 m step over 128 cells spans 64 m. PlaneSize is the 129 samples at the cell
        /// corners.
        /// </summary>
        private const float PlaneStep = 0.5f;
        private const int PlaneCells = 128;
        private const int PlaneSize = 129;
        private const int FloodSearchLimit = 65536;
        private const float FloodColumnStep = 0.5f;

        // AudioSource that follows the player for the stream sounds.
        private AudioSource _streamAudio;
        private float _wetCheckTimer;
        private GameObject _streamObject;
        private Mesh _streamMesh;
        private MeshRenderer _streamRenderer;
        private GameObject _vfxWaterSurfacePrefab;
        private GameObject _fxWaterImpactPrefab;
        private AudioClip _waterfallClip;
        private Material _fallParticleMaterial;
        private AudioMixerGroup _sfxMixerGroup;
        private bool _prefabLookupAttempted;
        private bool _waterStreamsDirty;
        private int _leakSignature;
        // Leak drips use the stream's splash FX kept small.
        private const float LeakSplashScale = 0.55f;
        private const float LandingVfxMinFall = 1.5f;
        private const float LandingVfxSpacing = 2f;
        private const float WaterfallAudioMaxDistance = 60f;
        private const string WaterfallClipName = "rain_waterfall";
        private const float FallStartSpeed = 1f;
        private const float FallParticleRate = 300f;
        private const int FallMaxParticles = 2000;
        private const float FallWidth = 0.9f;
        private const float WetCheckInterval = 0.5f;
        private const float PlayerWetRadius = 0.3f;
        private const float PoolWetHeight = 0.5f;
        private const float LeakRoofThickness = 1f;
        private const float LeakCavityMargin = 1f;
        private const float LeakColumnSpacing = 0.5f;
        private const float LeakProbeStep = 0.25f;
        private bool _leakDebugVisible;

        private bool _sidecarImported;

        private static void EnsureTerrainCompReflection()
        {
            // Only _saveMethod is used as the guard. While Save is unresolved, both lookups are
            // retried on every call.
            if (_saveMethod != null) return;
            var bindFlags = BindingFlags.Instance | BindingFlags.NonPublic;
            _saveMethod = typeof(TerrainComp).GetMethod("Save", bindFlags);
            // PaintCleared has 2 overloads (3-arg and 4-arg). Disambiguate by parameter types.
            _tcPaintClearedMethod = AccessTools.Method(
                typeof(TerrainComp),
                "PaintCleared",
                new System.Type[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) });
            if (_saveMethod == null || _tcPaintClearedMethod == null)
                TerraformPlugin.Log.LogError("[reflection] TerrainComp.Save/PaintCleared not found - dig paint disabled");
        }

        private static void EnsureHeightmapReflection()
        {
            if (_materialInstanceField != null) return;
            // Only _materialInstanceField is used as the guard, so both fields are looked up again
            // while it stays unresolved.
            _materialInstanceField = AccessTools.Field(typeof(Heightmap), "m_materialInstance");
            _paintMaskField = AccessTools.Field(typeof(Heightmap), "m_paintMask");
        }

        private static void PaintDirtCleared(TerrainComp tc, Vector3 worldPos, float radius)
        {
            // This writes into the shared settings and argument array. The radius stays in
            // DirtPaintSettings after the call, and the three arguments must match the overload
            // resolved in EnsureTerrainCompReflection.
            DirtPaintSettings.m_paintRadius = radius;
            PaintClearedArgs[0] = worldPos;
            PaintClearedArgs[1] = Vector3.zero;
            PaintClearedArgs[2] = DirtPaintSettings;
            _tcPaintClearedMethod.Invoke(tc, PaintClearedArgs);
        }

        private static void SaveTerrainComp(TerrainComp tc)
        {
            // This is a no-op when Save could not be resolved.
            _saveMethod?.Invoke(tc, SaveArgs);
        }

        private static List<float> GetHeightsArray(Heightmap hm)
        {
            if (_heightsField == null)
                _heightsField = typeof(Heightmap).GetField("m_heights", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return _heightsField?.GetValue(hm) as List<float>;
        }

        private static BiomeSector[] GetCornerBiomes(Heightmap hm)
        {
            if (_cornerBiomesField == null)
                _cornerBiomesField = AccessTools.Field(typeof(Heightmap), "m_cornerBiomes");
            return _cornerBiomesField?.GetValue(hm) as BiomeSector[];
        }

        private static Color32 CornerBiomeColor(BiomeSector[] cornerBiomes, int corner)
        {
            // A missing corner array or sector yields transparent black instead of a biome color.
            var sector = cornerBiomes != null ? cornerBiomes[corner] : null;
            if (sector == null) return new Color32(0, 0, 0, 0);
            return Heightmap.GetBiomeColor(sector);
        }
        private void Awake()
        {
            // The newest manager wins and the old one's GameObject is destroyed. Destroy is
            // deferred, so by the time the old OnDestroy runs, Instance already points here and is
            // left alone.
            if (Instance != null && Instance != this)
            {
                Destroy(Instance.gameObject);
            }
            Instance = this;
            _chunks = new Dictionary<int, ChunkRenderData>();
            _waters = new Dictionary<int, WaterRenderData>();
            _debugGrids = new Dictionary<int, GameObject>();
            _debugChunkWalls = new Dictionary<int, GameObject>();
        }

        private void OnDestroy()
        {
            DestroyAllWaterLeaks();
            RemoveAllRimLinks();
            UnsubscribeWorldSave();
            // Only the current singleton clears Instance, so a replaced manager cannot null out
            // its successor.
            if (Instance == this) Instance = null;
        }

        private void TrySubscribeWorldSave()
        {
            if (_saveSubscribed)
            {
                return;
            }

            // Update calls this every frame. The flag keeps the handler from being added more than
            // once.
            ZNet.WorldSaveStarted += OnWorldSaveStarted;
            _saveSubscribed = true;
        }

        private void UnsubscribeWorldSave()
        {
            if (!_saveSubscribed)
            {
                return;
            }

            ZNet.WorldSaveStarted -= OnWorldSaveStarted;
            _saveSubscribed = false;
        }

        // Checks the 3x3 block of 64 m chunks around the position for recorded digs.
        public bool HasDigsAround(Vector3 worldPos)
        {
            if (_chunkDigHistory.Count == 0) return false;
            // This snaps to the 64 m grid offset by -32, matching the chunk origins. For example,
            // x 10 gives floor(42/64)*64-32 = -32, and x 40 gives floor(72/64)*64-32 = 32.
            int gx = Mathf.FloorToInt((worldPos.x + 32f) / 64f) * 64 - 32;
            int gz = Mathf.FloorToInt((worldPos.z + 32f) / 64f) * 64 - 32;
            // This visits the nine chunk keys from -64 to +64 on each axis around the snapped
            // origin.
            for (int dz = -64; dz <= 64; dz += 64)
            {
                for (int dx = -64; dx <= 64; dx += 64)
                {
                    if (_chunkDigHistory.ContainsKey(ChunkKey(gx + dx, gz + dz))) return true;
                }
            }

            return false;
        }

        /// True while a player stands in a voxel cavity (including buried dig pits under flat rim pads).
        public bool IsPlayerInVoxelCavity(Vector3 worldPos)
        {
            // The feet and a point 0.5 m higher are both probed, so the check still passes when
            // the feet sample lands on the pit floor.
            if (IsInDugAir(worldPos))
                return true;
            if (IsInDugAir(worldPos + Vector3.up * UndergroundAirProbe))
                return true;
            return false;
        }

        public bool ShouldSuppressUnderWorldCheck(Vector3 worldPos)
        {
            if (!OriginalHeight(worldPos, out float nativeY))
            {
                return false;
            }

            // Anything at or above the native surface minus the margin is suppressed. With no
            // native height, the check is never suppressed.
            if (worldPos.y >= nativeY - UndergroundEnterMarginY)
            {
                return true;
            }

            if (IsVoxelAir(worldPos))
            {
                return true;
            }

            // Outside any allocated voxel chunk there is no SDF to sample, so the recorded digs
            // decide instead.
            bool inChunk = TryGetChunkAt(worldPos, out ChunkRenderData cd) && cd.Chunk != null;
            return !inChunk && IsPositionInKnownDig(worldPos);
        }

        /// True when any known dig sits within XZ so dropped items land on the pad without a crater.
        public bool HasDigNearXZ(float worldX, float worldZ, float searchRadius = KnownDigXZSearchRadius)
        {
            float r2 = searchRadius * searchRadius;
            using (var iter = _chunkDigHistory.Values.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var digs = iter.Current;
                    for (int i = 0; i < digs.Count; i++)
                    {
                        float dx = digs[i].WorldPos.x - worldX;
                        float dz = digs[i].WorldPos.z - worldZ;
                        // The comparison is strict, so a dig at exactly searchRadius is not
                        // counted. Y is ignored entirely.
                        if (dx * dx + dz * dz < r2)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        // Voxel digs can sit inside native-flat chunks (Y outside affected span) yet still show SDF holes.
        public bool IsPositionInKnownDig(Vector3 worldPos)
        {
            const float xzSearchRadiusSq = KnownDigXZSearchRadius * KnownDigXZSearchRadius;
            using (var iter = _chunkDigHistory.Values.GetEnumerator())
            {
                while (iter.MoveNext())
                {
                    var digs = iter.Current;
                    for (int i = 0; i < digs.Count; i++)
                    {
                        DigRecord rec = digs[i];
                        float dx = rec.WorldPos.x - worldPos.x;
                        float dz = rec.WorldPos.z - worldPos.z;
                        if (dx * dx + dz * dz >= xzSearchRadiusSq)
                        {
                            continue;
                        }

                        // Unlike HasDigNearXZ, a dig only counts here if it is also within
                        // KnownDigYSearchRadius vertically, which is ±24 m.
                        if (Mathf.Abs(rec.WorldPos.y - worldPos.y) > KnownDigYSearchRadius)
                        {
                            continue;
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        private void Update()
        {
            TryImportSidecar();
            TrySubscribeWorldSave();
            // The timer resets to zero instead of subtracting the interval, so leftover time is
            // dropped and heightmaps are scanned at most once per frame.
            _scanTimer += Time.deltaTime;
            if (_scanTimer >= ScanInterval)
            {
                _scanTimer = 0f;
                ScanHeightmaps();
            }

            ReseedDirtyChunks();
            FlushNavDirty();
            UpdateWaterStreams();
            Terraform.Water.BucketLedger.Tick();
            ServerSync.EnsureRegistered();
            WaterBucket.SyncPeriodically();
            UpdateUndergroundCollision();
            HandleInput();
        }

        private void ScanHeightmaps()
        {
            // Dead chunks are collected first and removed afterwards, because removing from
            // _chunks inside its own foreach would throw. Unity-destroyed heightmaps and mesh
            // objects compare equal to null here.
            List<int> toRemove = null;
            foreach (KeyValuePair<int, ChunkRenderData> kvp in _chunks)
            {
                ChunkRenderData data = kvp.Value;
                if (data == null || data.Heightmap == null || data.MeshObject == null)
                {
                    (toRemove ?? (toRemove = new List<int>())).Add(kvp.Key);
                }
            }
            if (toRemove != null) foreach (int k in toRemove)
            {
                // An entry can hold a null value, so each destroy step guards against it.
                ChunkRenderData d = _chunks[k];
                if (d?.MeshObject != null) Destroy(d.MeshObject);
                if (d?.Mesh != null) Destroy(d.Mesh);
                if (d != null) DestroyUndergroundMasks(d);
                _chunks.Remove(k);
                HolePunchSystem.Clear(k);
                // Pending build entries are dropped along with the chunk so BuildStabilizedChunks
                // never builds a removed id.
                _pendingBuildHash.Remove(k);
                _pendingBuildSince.Remove(k);
            }

            Heightmap[] all = Heightmap.GetAllHeightmaps();
            foreach (Heightmap hm in all)
            {
                int id = hm.GetInstanceID();
                if (_chunks.ContainsKey(id)) continue;

                if (IsLodHeightmap(hm))
                {
                    // LOD heightmaps are never tracked in _chunks. _lodSeen makes sure craters are
                    // applied only once per LOD instance id.
                    if (_lodSeen.Add(id)) ApplyAllCratersToLod(hm);
                    continue;
                }

                EnsureHeightmapReflection();
                DumpMaterialOnce(hm);

                ChunkRenderData data = new ChunkRenderData
                {
                    Heightmap = hm,
                    MeshObject = new GameObject("TerraformVoxels"),
                    Mesh = new Mesh { name = "TerraformVoxels" }
                };
                data.MeshObject.transform.SetParent(hm.transform, false);
                int pieceLayer = UnityEngine.LayerMask.NameToLayer("piece");
                // If the "piece" layer does not exist, the mesh falls back to layer 0.
                if (pieceLayer < 0) pieceLayer = 0;
                data.MeshObject.layer = pieceLayer;
                data.Filter = data.MeshObject.AddComponent<MeshFilter>();
                data.Filter.mesh = data.Mesh;
                data.Renderer = data.MeshObject.AddComponent<MeshRenderer>();
                // A magenta material from Standard, or else Diffuse, makes a chunk that never got
                // its real material stand out. The error shader is used only if both are missing.
                Shader fallback = Shader.Find("Standard") ?? Shader.Find("Diffuse");
                data.Renderer.sharedMaterial = fallback != null
                    ? new Material(fallback) { color = Color.magenta }
                    : new Material(Shader.Find("Hidden/InternalErrorShader"));
                SetChunkVisible(data, false);
                data.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                data.Renderer.receiveShadows = true;
                data.Renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                data.Renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                data.Collider = data.MeshObject.AddComponent<MeshCollider>();
                data.MeshObject.AddComponent<VoxelMeshDestructible>();
                data.MeshObject.AddComponent<VoxelSurface>().Owner = hm;
                int pieceLayerForLight = UnityEngine.LayerMask.NameToLayer("piece");
                // No fill light is created without a "piece" layer. Its culling mask would
                // otherwise be meaningless.
                if (pieceLayerForLight >= 0)
                {
                    GameObject lightGo = new GameObject("TerraformFillLight");
                    lightGo.transform.SetParent(data.MeshObject.transform, false);
                    // The light sits at the center of the 64 m window, and its 64 m range covers
                    // the whole chunk.
                    lightGo.transform.localPosition = new Vector3(32f, 32f, 32f);
                    Light fill = lightGo.AddComponent<Light>();
                    fill.type = LightType.Point;
                    fill.range = 64f;
                    fill.intensity = 0.6f;
                    fill.color = new Color(0.55f, 0.6f, 0.7f);
                    fill.shadows = LightShadows.None;
                    // The light only affects the piece layer, which the voxel mesh was put on.
                    // This keeps it from lighting the rest of the scene.
                    fill.cullingMask = 1 << pieceLayerForLight;
                    fill.renderMode = LightRenderMode.ForcePixel;
                    // The light starts in the same enabled state as the renderer after
                    // SetChunkVisible.
                    fill.enabled = data.Renderer.enabled;
                    data.FillLight = fill;
                }

                // The chunk origin is the heightmap center minus half of the 64 m chunk. For
                // example, a center at x 64 gives origin 32. This is the same grid HasDigsAround
                // snaps to.
                int chunkOriginX = Mathf.RoundToInt(hm.transform.position.x - 32);
                int chunkOriginZ = Mathf.RoundToInt(hm.transform.position.z - 32);
                long chunkKey = ChunkKey(chunkOriginX, chunkOriginZ);
                data.ChunkKey = chunkKey;

                // Pin the chunk window to its native terrain height at create time.
                // While the heightmap is still generating, hm.transform.position.y is an
                // intermediate value, so the heightmap center isn't actually terrain
                // height at that XZ. Reading the zone height keeps the window stable.
                bool fromZone = TryGetZoneTerrainHeight(chunkKey, out float terrainH);
                if (!fromZone)
                {
                    if (!Heightmap.GetHeight(hm.transform.position, out terrainH))
                    {
                        terrainH = hm.transform.position.y;
                    }
                    // Only the fallback height is rounded. A zone height is used as it is.
                    terrainH = Mathf.Round(terrainH);
                }
                PlaceChunkWindow(data, terrainH);

                _chunks[id] = data;
                DebugLog($"ChunkRenderData -> {hm.gameObject.name} terrainH={data.TerrainHeight:F1} fromZone={fromZone}");
                // Building is deferred. The first hash and start time seed the stability check in
                // BuildStabilizedChunks.
                _pendingBuildHash[id] = ComputeHeightsHash(hm);
                _pendingBuildSince[id] = Time.time;
            }

            BuildStabilizedChunks();
            ScanWaterVolumes();
            RefreshWaterLeaks();
        }

        private void BuildStabilizedChunks()
        {
            // The early exit avoids copying the pending dictionary on scans with nothing waiting.
            if (_pendingBuildHash.Count == 0)
            {
                return;
            }

            List<int> ready = null;
            List<ChunkRenderData> batch;
            // This iterates over a copy because the loop writes new hashes back into
            // _pendingBuildHash, which would invalidate a live enumerator.
            foreach (KeyValuePair<int, long> kvp in new List<KeyValuePair<int, long>>(_pendingBuildHash))
            {
                int id = kvp.Key;
                // Chunks that vanished are still marked ready so their pending entries get
                // removed. The Heightmap check at the build step drops them before BuildChunk.
                if (!_chunks.TryGetValue(id, out ChunkRenderData data) || data?.Heightmap == null)
                {
                    (ready ?? (ready = new List<int>())).Add(id);
                    continue;
                }

                long h = ComputeHeightsHash(data.Heightmap);
                // If a chunk has no recorded start time, it is treated as starting now, so it
                // cannot expire on this pass.
                float since = _pendingBuildSince.TryGetValue(id, out float t) ? t : Time.time;
                bool expired = Time.time - since > BuildStabilizeTimeout;
                // A chunk is built only once its heights hash matches the one from the previous
                // scan, one ScanInterval apart. A chunk that keeps changing is built anyway after
                // BuildStabilizeTimeout, which is 8 s. Otherwise the new hash is stored and the
                // chunk waits for the next scan.
                if (h == kvp.Value || expired)
                {
                    (ready ?? (ready = new List<int>())).Add(id);
                }
                else
                {
                    _pendingBuildHash[id] = h;
                }
            }

            if (ready == null)
            {
                return;
            }

            batch = new List<ChunkRenderData>();
            foreach (int id in ready)
            {
                _pendingBuildHash.Remove(id);
                _pendingBuildSince.Remove(id);
                if (_chunks.TryGetValue(id, out ChunkRenderData d) && d?.Heightmap != null)
                {
                    batch.Add(d);
                }
            }

            if (batch.Count == 0)
            {
                return;
            }

            // Chunks are built only after all pending bookkeeping is done for this pass.
            foreach (ChunkRenderData d in batch)
            {
                BuildChunk(d);
            }
        }

        // Apply (or refresh) the chunk's world-relative window placement.
        // Pinned to a stable native-terrain height so the mesh boundary doesn't drift
        // when the live heightmap center is mid-generation.
        private static void PlaceChunkWindow(ChunkRenderData data, float terrainHeight)
        {
            data.TerrainHeight = terrainHeight;
            // The window's local position is relative to the heightmap, so its world origin lands
            // at the chunk's XZ corner and terrainHeight - 32 in Y. For example, a heightmap at y
            // 40 with terrainHeight 35 gives local y -37, which puts the window bottom at world y
            // 3.
            data.MeshObject.transform.localPosition = new Vector3(-32, terrainHeight - data.Heightmap.transform.position.y - 32, -32);
        }

        // Restores a chunk to its post-construction state.
        private void ResetChunkDigState(ChunkRenderData data)
        {
            data.Chunk = null;
            EnsureChunkAllocated(data);
        }

        // Refresh ownership + mesh for a chunk whose SDF just changed.
        private void RefreshChunkAfterStateChange(ChunkRenderData data)
        {
            // After ownership and mesh are rebuilt, the whole 64x64 m chunk footprint is marked
            // for navigation rebuilding, measured from the mesh's world origin.
            RefreshCellOwnership(data, CellRect.Whole);
            RebuildMesh(data);
            Vector3 pos = data.MeshObject.transform.position;
            int ox = UnityEngine.Mathf.RoundToInt(pos.x);
            int oz = UnityEngine.Mathf.RoundToInt(pos.z);
            MarkNavDirty(ox, oz, ox + 64, oz + 64);
        }

        /// <summary>
        /// The test works on whole 1 m cells and includes the chunk's edge samples at 0 and 64. A
        /// dig that ends within one cell before the origin still counts. For example, with origin
        /// 0, a dig at x -0.5 with footprint 0.4 reaches cell -1 and overlaps, while one at x -1.5
        /// reaches cell -2 and does not.
        /// </summary>
        private static bool ChunkOverlapsDig(int chunkOriginX, int chunkOriginZ, Vector3 worldPos, float footprint)
        {
            float minX = worldPos.x - footprint;
            float maxX = worldPos.x + footprint;
            float minZ = worldPos.z - footprint;
            float maxZ = worldPos.z + footprint;
            int cellX0 = Mathf.FloorToInt(minX);
            int cellX1 = Mathf.FloorToInt(maxX);
            int cellZ0 = Mathf.FloorToInt(minZ);
            int cellZ1 = Mathf.FloorToInt(maxZ);
            if (cellX1 + 1 < chunkOriginX || cellX0 > chunkOriginX + 64) return false;
            if (cellZ1 + 1 < chunkOriginZ || cellZ0 > chunkOriginZ + 64) return false;
            return true;
        }

        private void UpdateUndergroundCollision()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The collider lookup is cached per Player instance and refreshed when the local
            // player object changes.
            if (player != _cachedPlayer)
            {
                _cachedPlayer = player;
                _cachedPlayerCol = player.GetComponent<CapsuleCollider>();
            }

            CapsuleCollider col = _cachedPlayerCol;
            if (col == null)
            {
                return;
            }

            Vector3 playerPos = player.transform.position;
            // With no heightmap or height under the player, this returns before the restore
            // branch. Any ignored colliders stay ignored until a later frame reaches it.
            if (Heightmap.FindHeightmap(playerPos) == null)
            {
                return;
            }

            if (!Heightmap.GetHeight(playerPos, out float terrainY))
            {
                return;
            }

            // Underground-enough: player is below the terrain surface AND standing in a
            // carved SDF hole.
            bool inUnderground = IsBelowNativeSurface(playerPos)
                && IsVoxelAir(playerPos + Vector3.up * UndergroundAirProbe);
            if (inUnderground)
            {
                Bounds bounds = col.bounds;
                foreach (ChunkRenderData data in _chunks.Values)
                {
                    Heightmap hm = data?.Heightmap;
                    if (hm == null)
                    {
                        continue;
                    }
                    if (data.HeightmapCollider == null)
                    {
                        data.HeightmapCollider = hm.GetComponent<MeshCollider>();
                    }
                    MeshCollider hmCol = data.HeightmapCollider;
                    if (hmCol == null)
                    {
                        continue;
                    }
                    if (hmCol.bounds.Intersects(bounds))
                    {
                        // The HashSet makes IgnoreCollision run once per heightmap collider. A
                        // collider stays ignored while the player remains underground, even after
                        // the bounds stop intersecting.
                        if (_ignoredHmCols.Add(hmCol))
                        {
                            UnityEngine.Physics.IgnoreCollision(col, hmCol, true);
                            if (VerboseLogs)
                                DebugLog($"[ground] IGNORE +hm={hm.name} playerY={playerPos.y:F2} terrainY={terrainY:F2} dY={playerPos.y - terrainY:F2}");
                        }
                    }
                }
                // The collider that was ignored is remembered so the restore re-enables that exact
                // pair, even if the player's collider changes later.
                _ignoredPlayerCol = col;
            }
            else
            {
                if (_ignoredHmCols.Count > 0)
                {
                    foreach (MeshCollider hmCol in _ignoredHmCols)
                    {
                        // Colliders destroyed since they were ignored are skipped.
                        if (hmCol != null && _ignoredPlayerCol != null)
                        {
                            UnityEngine.Physics.IgnoreCollision(_ignoredPlayerCol, hmCol, false);
                        }
                    }

                    DebugLog($"[ground] RESTORE all ({_ignoredHmCols.Count}) playerY={playerPos.y:F2} terrainY={terrainY:F2}");
                    _ignoredHmCols.Clear();
                    _ignoredPlayerCol = null;
                }
            }
        }

        private void HandleInput()
        {
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            // Modifiers are read first, but every hotkey below, including the F1/F3/F4 tool
            // actions, works only with debug logging on.
            if (!VerboseLogs)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.F10))
            {
                if (altHeld)
                {
                    MeasureNavMeshFragmentation();
                }
                else if (shiftHeld)
                {
                    ToggleNavOverlay();
                }
                else
                {
                    ProbeNavMeshAtPlayer();
                }
            }
            else if (Input.GetKeyDown(KeyCode.F11))
            {
                if (altHeld)
                {
                    ToggleDebugNoNormalMap();
                }
                else if (shiftHeld)
                {
                    ToggleDebugMagenta();
                }
                else
                {
                    InspectTriangleAtCrosshair();
                }
            }
            else if (Input.GetKeyDown(KeyCode.F12))
            {
                if (ctrlHeld)
                {
                    // Ctrl+F12: toggle the leak debug view.
                    ToggleLeakDebug();
                }
                else if (altHeld)
                {
                    // Alt+F12: hide real water renderers for leak visual A/B tests.
                    ToggleHideWater();
                }
                else if (shiftHeld)
                {
                    // Shift+F12 hides the vanilla Heightmap renderers so the
                    // dug chunk meshes alone are visible.
                    ToggleHideHeightmaps();
                }
                else
                {
                    _showDebugGrid = !_showDebugGrid;
                    if (_showDebugGrid)
                    {
                        RefreshDebugGrids();
                        RefreshDebugChunkWalls();
                    }
                    else
                    {
                        ClearDebugGrids();
                        ClearDebugChunkWalls();
                    }

                    TerraformPlugin.Log.LogInfo($"Debug grid: {_showDebugGrid}");
                }
            }
            else if (!shiftHeld && !ctrlHeld && !altHeld)
            {
                if (Input.GetKeyDown(KeyCode.F1)) TryRaycastForAction(PerformSmoothAt);
                else if (Input.GetKeyDown(KeyCode.F3)) TryRaycastForAction(PerformRaiseAt);
                else if (Input.GetKeyDown(KeyCode.F4)) TryRaycastForAction(PerformDigAt);
            }
        }

        // Reticle raycasts must hit terrain and placed pieces so Raise can target any visible surface.
        private static void TryRaycastForAction(System.Action<RaycastHit> action)
        {
            if (Player.m_localPlayer == null || GameCamera.instance == null)
            {
                return;
            }

            Transform cam = GameCamera.instance.transform;
            int layerMask = VoxelGroundProbe.TerrainAndPieceMask;
            // Reach is 50 m. If nothing on the terrain or piece layers is hit, nothing happens.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, layerMask))
            {
                return;
            }

            action(hit);
        }

        public bool DiggingUnavailable()
        {
            // The warning is logged once per manager instance. Every later call just returns true.
            if (ServerSync.ServerRunsTerraform) return false;
            if (!_digBlockedWarned)
            {
                _digBlockedWarned = true;
                TerraformPlugin.Log.LogWarning("Voxel digging is disabled: the server does not run Terraform 0.1.0.");
            }
            return true;
        }
    }
}
