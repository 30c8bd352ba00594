/*
 * Builds a small playable world for driving the plug-in from command lines. The constructor runs
 * in a fixed order: save folder and config, server, zone system and HUD, terrain, a name-keyed
 * prefab registry, the player and scene systems, then the plug-in, then ZNetScene and ObjectDB
 * woken with their data already set. Last come the starting inventory and three seconds of frames.
 * HUD messages are collected into Messages and echoed. Wait advances time frame by frame,
 * ReloadZones rebuilds the terrain, and Dispose unsubscribes and destroys the scene.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;

namespace Terraform.Example
{
    // The host's part, and no more: a small world on the stand-ins, the plug-in loaded as BepInEx does, the game's
    // frames, and the player's inputs as command lines.
    public sealed partial class ExampleWorld : IDisposable
    {
        /// <summary>
        /// Seconds per simulated frame, so Wait(1) runs 20 frames.
        /// </summary>
        public const float FrameTime = 0.05f;
        /// <summary>
        /// Given both to the zone system and to the height of the lake's water volume.
        /// </summary>
        public const float WaterLevel = 30f;
        /// <summary>
        /// GroundHeight measures the distance with y set to 0, so only x and z of this point
        /// matter.
        /// </summary>
        public static readonly Vector3 LakeCenter = new Vector3(64f, 0f, 0f);

        public readonly string SaveFolder;
        public TerraformPlugin Plugin { get; private set; }
        public Player Player { get; private set; }
        /// <summary>
        /// Filled by OnMessage and emptied by the status command.
        /// </summary>
        public readonly List<string> Messages = new List<string>();
        private readonly TextWriter _output;
        /// <summary>
        /// Keyed by prefab name, and AddPrefab overwrites an entry with a duplicate name.
        /// </summary>
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Created on the first AddPrefab and kept inactive. Because FindObjectsByType skips it,
        /// Dispose destroys it separately.
        /// </summary>
        private GameObject _prefabHolder;

        // Ground height of the example terrain: gentle meadows at 40 m with a lake bowl around LakeCenter.
        public static float GroundHeight(float x, float z)
        {
            float d = Vector3.Distance(new Vector3(x, 0f, z), LakeCenter);
            // The sine term adds up to plus or minus 1.5 m, and the bowl subtracts up to 18 m,
            // falling to zero at 26 m from LakeCenter. At the centre (64, 0) the result is 40 -
            // 1.46 - 18, about 20.5 m, below WaterLevel. At the player's start (8, 8) it is about
            // 40.7 m.
            return 40f + 1.5f * (float)(Math.Sin(x * 0.07f) * Math.Cos(z * 0.05f)) - 18f * Mathf.Max(0f, 1f - d * d / (26f * 26f));
        }

        public ExampleWorld(string saveFolder, TextWriter output, bool debug = false)
        {
            SaveFolder = saveFolder;
            _output = output;
            Directory.CreateDirectory(saveFolder);
            // Each world folder gets its own config directory.
            Paths.ConfigPath = Path.Combine(saveFolder, "config");
            if (debug)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                // The file is written before the plug-in is created, so the plug-in starts with
                // DebugMode already set. Any existing file is overwritten.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, TerraformPlugin.ModGuid + ".cfg"), "[Debug]\nDebugMode = true\n");
            }
            // The event is subscribed before any system exists that could show a message.
            MessageHud.MessageShown += OnMessage;
            ZNet.StartServer("Example", saveFolder);
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>().m_waterLevel = WaterLevel;
            new GameObject("_Hud").AddComponent<MessageHud>();
            BuildTerrain();
            // This must run before the ZNetScene and ObjectDB setup below, because both read
            // _prefabs.
            BuildPrefabs();
            BuildPlayer();
            BuildSceneSystems();

            // BepInEx loads the plug-in before the game's scene wakes up.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<TerraformPlugin>();
            // The scene receives every registered prefab before it wakes.
            Wake("_ZNetScene", go => go.AddComponent<ZNetScene>().m_prefabs = _prefabs.Values.ToList());
            Wake("_ObjectDB", go =>
            {
                ObjectDB db = go.AddComponent<ObjectDB>();
                db.m_items = new List<GameObject> { Prefab("Stone"), Prefab("FineWood"), Prefab("Tin"), Prefab("PickaxeAntler"), Prefab("Hoe") };
                // The recipe turns 5 FineWood into a Hoe at a forge, and the player starts with 6
                // FineWood.
                db.m_recipes.Add(Recipe("Recipe_Cultivator", "Hoe", "FineWood", 5));
            });
            foreach ((string item, int amount) in new[] { ("PickaxeAntler", 1), ("Hoe", 1), ("FineWood", 6), ("Tin", 2) })
                Player.GetInventory().AddItem(Prefab(item), amount);
            // Three seconds is 60 frames.
            Wait(3f);
        }

        public void Dispose()
        {
            // The event is static, so without this a disposed world would keep recording and
            // printing messages.
            MessageHud.MessageShown -= OnMessage;
            // The scene's materials go with it, as when the game leaves a world.
            foreach (Renderer renderer in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                foreach (Material material in renderer.sharedMaterials)
                    UnityEngine.Object.Destroy(material);
            // Many transforms share one root, so Distinct destroys each root once. ToList collects
            // the roots before any destruction begins.
            foreach (GameObject go in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.root.gameObject).Distinct().ToList())
                UnityEngine.Object.Destroy(go);
            UnityEngine.Object.Destroy(_prefabHolder);
        }

        private void OnMessage(MessageHud.MessageType type, string text)
        {
            Messages.Add(text);
            _output.WriteLine($"[message] {text}");
        }

        private static void Wake(string name, Action<GameObject> setup)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            // Unity delays Awake for a component added to an inactive object until activation, so
            // the setup's fields are already filled when Awake runs.
            setup(go);
            go.SetActive(true);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name.
        /// </summary>
        public GameObject Prefab(string name) => _prefabs[name];

        public void Wait(float seconds)
        {
            // The 1e-4 margin stops float rounding from adding an extra frame: Wait(0.1) runs two
            // frames, Wait(0.02) runs one and Wait(0) runs none.
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime)
                PlayerLoop.RunFrame(FrameTime);
        }

        // A zone unload and reload, as when the player leaves and comes back: networked instances and the terrain
        // (heightmaps, lake) go and the terrain is built again; the game's next frames bring the instances back.
        public void ReloadZones()
        {
            ZNetScene.instance.RemoveAllInstances();
            foreach (Heightmap hm in Heightmap.GetAllHeightmaps()) UnityEngine.Object.Destroy(hm.gameObject);
            foreach (WaterVolume volume in UnityEngine.Object.FindObjectsByType<WaterVolume>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(volume.gameObject);
            BuildTerrain();
        }

        private void BuildTerrain()
        {
            // Four 64 m heightmaps centred at 0 and 64 on each axis together cover x and z from
            // -32 to 96.
            for (int zx = 0; zx <= 1; zx++)
                for (int zz = 0; zz <= 1; zz++)
                    AddHeightmap($"Terrain ({zx},{zz})", new Vector3(zx * 64f, 40f, zz * 64f), 64, 1f);
            // One coarse LOD heightmap over the block; it only renders, so its collider is off.
            AddHeightmap("Terrain lodMesh", new Vector3(32f, 40f, 32f), 32, 4f).GetComponent<MeshCollider>().enabled = false;

            // Finds the heightmap that holds LakeCenter, which is the one centred at (64, 0).
            Heightmap lake = Heightmap.FindHeightmap(LakeCenter);
            GameObject water = new GameObject("WaterVolume");
            water.transform.position = new Vector3(LakeCenter.x, WaterLevel, LakeCenter.z);
            WaterVolume volume = water.AddComponent<WaterVolume>();
            volume.m_heightmap = lake;
            GameObject surface = new GameObject("WaterSurface");
            surface.transform.SetParent(water.transform, false);
            // The water's surface collider sits on the "Water" layer, which navmesh building keeps walkers out of.
            surface.layer = LayerMask.NameToLayer("Water");
            // The grid is flat in local space, 32 cells of 2 m, so the surface lies at WaterLevel
            // across 64 m.
            surface.AddComponent<MeshFilter>().sharedMesh = GridMesh("water_surface", 32, 2f, (x, z) => 0f);
            surface.AddComponent<MeshCollider>().sharedMesh = surface.GetComponent<MeshFilter>().sharedMesh;
            volume.m_waterSurface = surface.AddComponent<MeshRenderer>();
            volume.m_waterSurface.sharedMaterial = new Material(Shader.Find("Custom/Water")) { name = "water_mat" };
        }

        private static Heightmap AddHeightmap(string name, Vector3 center, int width, float scale)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            // The same "terrain" layer appears in the camera's and pathfinding's masks.
            go.layer = LayerMask.NameToLayer("terrain");
            go.transform.position = center;
            Heightmap hm = go.AddComponent<Heightmap>();
            hm.m_width = width;
            hm.m_scale = scale;
            hm.m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "terrain_mat" };
            hm.m_heights = new List<float>();
            for (int z = 0; z <= width; z++)
                for (int x = 0; x <= width; x++)
                    hm.m_heights.Add(GroundHeight(center.x + (x - width / 2) * scale, center.z + (z - width / 2) * scale) - center.y);
            // The heightmap is activated only after its samples exist, for the same reason as in
            // Wake.
            go.SetActive(true);
            return hm;
        }

        private static Mesh GridMesh(string name, int cells, float size, Func<float, float, float> height)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                {
                    // cells/2 is integer division, so the grid is centred only when cells is even.
                    float px = (x - cells / 2) * size, pz = (z - cells / 2) * size;
                    vertices.Add(new Vector3(px, height(px, pz), pz));
                    // The last row and column add vertices but start no cells.
                    if (x == cells || z == cells) continue;
                    int i = z * (cells + 1) + x;
                    // Each cell makes two triangles, with a row stride of cells+1. For cells 2 and
                    // i 0, the triangles are (0, 3, 1) and (1, 3, 4).
                    triangles.AddRange(new[] { i, i + cells + 1, i + 1, i + 1, i + cells + 1, i + cells + 2 });
                }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private GameObject AddPrefab(string name, params Type[] components)
        {
            if (_prefabHolder == null)
            {
                _prefabHolder = new GameObject("_Prefabs");
                _prefabHolder.SetActive(false);
            }
            // Components are added under the inactive holder, so prefabs never wake.
            GameObject go = new GameObject(name);
            // Objects parented under the inactive holder stay inactive.
            go.transform.SetParent(_prefabHolder.transform, false);
            foreach (Type component in components) go.AddComponent(component);
            _prefabs[name] = go;
            return go;
        }

        private ItemDrop AddItem(string name, ItemDrop.ItemData.ItemType type, int stack)
        {
            ItemDrop drop = AddPrefab(name, typeof(ZNetView), typeof(ItemDrop)).GetComponent<ItemDrop>();
            // The display name equals the prefab name, so status shows "Stone", and the stack size
            // caps each inventory slot.
            drop.m_itemData.m_shared.m_name = name;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            return drop;
        }

        private TerrainOp AddTerrainOp(string name, TerrainOp.Settings settings)
        {
            GameObject go = AddPrefab(name, typeof(TerrainOp), typeof(Piece));
            go.GetComponent<Piece>().m_groundPiece = true;
            TerrainOp op = go.GetComponent<TerrainOp>();
            op.m_settings = settings;
            return op;
        }

        private void BuildPrefabs()
        {
            // Dropped items float, as the game's item prefabs do.
            AddItem("Stone", ItemDrop.ItemData.ItemType.Material, 50).gameObject.AddComponent<Floating>();
            AddItem("FineWood", ItemDrop.ItemData.ItemType.Material, 50);
            AddItem("Tin", ItemDrop.ItemData.ItemType.Material, 50);
            foreach (string effect in new[] { "vfx_Place_digg", "sfx_rock_destroyed", "vfx_water_surface", "fx_float_hitwater", "sfx_land_water" })
                AddPrefab(effect);
            GameObject impact = AddPrefab("fx_WaterImpact_Big");
            GameObject splash = new GameObject("splash");
            splash.transform.SetParent(impact.transform, false);
            splash.AddComponent<ParticleSystem>();
            splash.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard")) { name = "water_splash" };
            impact.AddComponent<AudioSource>().outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            AddPrefab("forge", typeof(CraftingStation));
            // A heightmap's editor, which the scene brings back from its ZDO when the zone loads again.
            AddPrefab("_TerrainCompiler", typeof(ZNetView), typeof(TerrainComp)).GetComponent<ZNetView>().m_persistent = true;

            // The vanilla pickaxe lowers the heightmap where it hits; Terraform digs voxels instead.
            TerrainOp vanillaDig = AddTerrainOp("digg_v3", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 1.5f, m_raiseDelta = -0.5f, m_square = false });
            ItemDrop pickaxe = AddItem("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1);
            pickaxe.m_itemData.m_shared.m_skillType = Skills.SkillType.Pickaxes;
            // A hit on terrain within 6 m spawns the digg_v3 op.
            pickaxe.m_itemData.m_shared.m_attack = new Attack { m_attackRange = 6f, m_spawnOnHitTerrain = vanillaDig.gameObject };
            AddItem("Hoe", ItemDrop.ItemData.ItemType.Tool, 1);
            // These five names are the HoePieces that the hoe command selects by index.
            AddTerrainOp("raise", new TerrainOp.Settings { m_raise = true, m_raiseRadius = 2f, m_raisePower = 1f, m_raiseDelta = 1f, m_square = false });
            AddTerrainOp("mud_road", new TerrainOp.Settings { m_level = true, m_levelRadius = 2f, m_square = false, m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Dirt });
            AddTerrainOp("smooth", new TerrainOp.Settings { m_smooth = true, m_smoothRadius = 2f });
            AddTerrainOp("paved_road", new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Paved, m_paintRadius = 2f });
            AddTerrainOp("path", new TerrainOp.Settings { m_paintCleared = true, m_paintType = TerrainModifier.PaintType.Dirt, m_paintRadius = 2f });
        }

        private Recipe Recipe(string name, string item, string resource, int amount)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = name;
            recipe.m_item = Prefab(item).GetComponent<ItemDrop>();
            recipe.m_craftingStation = Prefab("forge").GetComponent<CraftingStation>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = Prefab(resource).GetComponent<ItemDrop>(), m_amount = amount } };
            return recipe;
        }

        private void BuildPlayer()
        {
            GameObject go = new GameObject("Player");
            // The object stays inactive while its components are added, so they wake together.
            go.SetActive(false);
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>();
            go.AddComponent<Rigidbody>();
            Player = go.AddComponent<Player>();
            // The player is placed on the ground, at about y 40.7 for x 8 and z 8.
            go.transform.position = new Vector3(8f, GroundHeight(8f, 8f), 8f);
            go.SetActive(true);
            Player.SetLocalPlayer();
        }

        private void BuildSceneSystems()
        {
            // A neighbour's ward and a no-build site, where the game refuses digging.
            GameObject ward = new GameObject("guard_stone");
            ward.transform.position = new Vector3(-20f, GroundHeight(-20f, 88f), 88f);
            // The owner ID 1 marks the ward as someone else's, and its radius is 6 m.
            ward.AddComponent<PrivateArea>().m_ownerID = 1;
            ward.GetComponent<PrivateArea>().m_radius = 6f;
            GameObject site = new GameObject("Runestone");
            site.transform.position = new Vector3(88f, GroundHeight(88f, 88f), 88f);
            site.AddComponent<Location>().m_exteriorRadius = 6f;

            // A creature on the meadow that hunts the player.
            GameObject greyling = new GameObject("Greyling");
            greyling.SetActive(false);
            greyling.layer = LayerMask.NameToLayer("character");
            greyling.transform.position = new Vector3(20f, GroundHeight(20f, 2f), 2f);
            greyling.AddComponent<CapsuleCollider>();
            greyling.AddComponent<Character>();
            greyling.AddComponent<MonsterAI>();
            greyling.SetActive(true);

            GameObject camera = new GameObject("_GameCamera", typeof(Camera));
            GameCamera gameCamera = camera.AddComponent<GameCamera>();
            // Water is left out of this mask.
            gameCamera.m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            new GameObject("_ClutterSystem").AddComponent<ClutterSystem>();
            new GameObject("_Game").AddComponent<Game>();
            Pathfinding pathfinding = new GameObject("_Pathfinding").AddComponent<Pathfinding>();
            pathfinding.m_layers = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            // Water gets its own mask, separate from the walkable layers above.
            pathfinding.m_waterLayers = LayerMask.GetMask("Water");
            for (int zx = 0; zx <= 1; zx++)
                for (int zz = 0; zz <= 1; zz++)
                    pathfinding.AddTile(new Vector3(zx * 64f, 0f, zz * 64f), Pathfinding.AgentType.Humanoid);
        }
    }
}
