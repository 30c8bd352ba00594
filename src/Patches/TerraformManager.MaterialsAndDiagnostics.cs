using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Terraform.Patches
{
    public partial class TerraformManager : MonoBehaviour
    {
        private static void LogMeshDiagnostics(ChunkRenderData data, Vector3[] verts, List<int> indices, MeshStats stats)
        {
            bool[] array = new bool[verts.Length];
            for (int i = 0; i < indices.Count; i++)
            {
                array[indices[i]] = true;
            }
            Vector3[] normals = data.Mesh.normals;
            Vector4[] tangents = data.Mesh.tangents;
            int num = 0;
            int num2 = 0;
            for (int j = 0; j < normals.Length; j++)
            {
                if (array[j])
                {
                    if (normals[j].sqrMagnitude < 0.5f)
                    {
                        num++;
                    }
                    if (j < tangents.Length && tangents[j].sqrMagnitude < 0.5f)
                    {
                        num2++;
                    }
                }
            }
            int num3 = indices.Count / 3;
            int num4 = 0;
            int num5 = 0;
            int num6 = 0;
            int num7 = 0;
            Vector3[] array2 = new Vector3[num3];
            for (int k = 0; k < num3; k++)
            {
                int index = indices[k * 3];
                int index2 = indices[k * 3 + 1];
                int index3 = indices[k * 3 + 2];
                Vector3 vector = Vector3.Cross(verts[index2] - verts[index], verts[index3] - verts[index]);
                if (vector.sqrMagnitude < 1E-06f)
                {
                    num4++;
                    continue;
                }
                Vector3 normalized = vector.normalized;
                array2[k] = normalized;
                if (normalized.y > 0.5f)
                {
                    num5++;
                }
                else if (normalized.y < -0.5f)
                {
                    num6++;
                }
                else
                {
                    num7++;
                }
            }
            Dictionary<long, int> dictionary = new Dictionary<long, int>(num3 * 3);
            int num8 = 0;
            for (int l = 0; l < num3; l++)
            {
                int num9 = indices[l * 3];
                int num10 = indices[l * 3 + 1];
                int num11 = indices[l * 3 + 2];
                CheckEdge(num9, num10, l, dictionary, array2, ref num8);
                CheckEdge(num10, num11, l, dictionary, array2, ref num8);
                CheckEdge(num11, num9, l, dictionary, array2, ref num8);
            }
            string text = ((data.Heightmap != null) ? ((Object)((Component)data.Heightmap).gameObject).name : "?");
            TerraformPlugin.Log.LogInfo((object)(string.Format("[mesh] hm={0} verts={1} tris={2} analytic={3} ", new object[4] { text, verts.Length, num3, stats.Analytic }) + $"dropDegen={stats.DroppedDegenerate} open={stats.OpenEdges} " + "normals=" + (stats.NormalsFromRenderMesh ? "renderMesh" : "heights") + " " + $"up={num5} down={num6} side={num7} folds={num8} " + $"badNormals={num} badTangents={num2} degenerateTris={num4}"));
        }

        private static void CheckEdge(int a, int b, int faceIdx, Dictionary<long, int> edgeFace, Vector3[] faceNormals, ref int folds)
        {
            long key = ((a < b) ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a);
            int value;
            if (edgeFace.TryGetValue(key, out value))
            {
                if (Vector3.Dot(faceNormals[faceIdx], faceNormals[value]) < -0.5f)
                {
                    folds++;
                }
            }
            else
            {
                edgeFace[key] = faceIdx;
            }
        }

        private static bool TryWorldToHeightmapCell(Heightmap hm, Vector3 worldPos, out int x, out int z)
        {
            float num = (float)hm.m_width * hm.m_scale * 0.5f;
            Vector3 position = ((Component)hm).transform.position;
            float num2 = (worldPos.x - (position.x - num)) / hm.m_scale;
            float num3 = (worldPos.z - (position.z - num)) / hm.m_scale;
            x = Mathf.FloorToInt(num2);
            z = Mathf.FloorToInt(num3);
            return x >= 0 && z >= 0 && x < hm.m_width && z < hm.m_width;
        }

        private bool DigTouchesCrater(Vector3 worldPos, float radius)
        {
            float num = radius * OuterRadiusMultiplier;
            int num2 = Mathf.FloorToInt(worldPos.x - num);
            int num3 = Mathf.FloorToInt(worldPos.x + num);
            int num4 = Mathf.FloorToInt(worldPos.z - num);
            int num5 = Mathf.FloorToInt(worldPos.z + num);
            foreach (ChunkRenderData value in _chunks.Values)
            {
                Heightmap hm = value?.Heightmap;
                if ((UnityEngine.Object)hm == (UnityEngine.Object)null || ((UnityEngine.Object)((Component)hm).gameObject).name.Contains("lodMesh"))
                {
                    continue;
                }
                float num6 = (float)hm.m_width * hm.m_scale * 0.5f;
                Vector3 position = ((Component)hm).transform.position;
                if (!(Mathf.Abs(worldPos.x - position.x) > num6 + num) && !(Mathf.Abs(worldPos.z - position.z) > num6 + num))
                {
                    float num7 = position.x - num6;
                    float num8 = position.z - num6;
                    int num9 = Mathf.FloorToInt((num2 - num7) / hm.m_scale);
                    int num10 = Mathf.FloorToInt((num3 - num7) / hm.m_scale);
                    int num11 = Mathf.FloorToInt((num4 - num8) / hm.m_scale);
                    int num12 = Mathf.FloorToInt((num5 - num8) / hm.m_scale);
                    for (int i = num11; i <= num12; i++)
                    {
                        for (int j = num9; j <= num10; j++)
                        {
                            if (j >= 0 && i >= 0 && j < hm.m_width && i < hm.m_width && value.CellCrater[i * 64 + j])
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
        private static void DumpMaterialOnce(Heightmap hm)
        {
            if (_materialDumped)
            {
                return;
            }
            Material material = hm.m_material;
            if ((UnityEngine.Object)material == (UnityEngine.Object)null || (UnityEngine.Object)material.shader == (UnityEngine.Object)null)
            {
                return;
            }
            _materialDumped = true;
            DebugLog($"[mat] shader={((UnityEngine.Object)material.shader).name} renderQueue={material.renderQueue}");
            int propertyCount = material.shader.GetPropertyCount();
            for (int i = 0; i < propertyCount; i++)
            {
                string propertyName = material.shader.GetPropertyName(i);
                ShaderPropertyType propertyType = material.shader.GetPropertyType(i);
                string text = "?";
                try
                {
                    switch (propertyType)
                    {
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range:
                            {
                                float @float = material.GetFloat(propertyName);
                                text = @float.ToString("F2");
                                break;
                            }
                        case ShaderPropertyType.Int:
                            {
                                int integer = material.GetInt(propertyName);
                                text = integer.ToString();
                                break;
                            }
                        case ShaderPropertyType.Color:
                            text = material.GetColor(propertyName).ToString();
                            break;
                        case ShaderPropertyType.Vector:
                            text = material.GetVector(propertyName).ToString();
                            break;
                        case ShaderPropertyType.Texture:
                            {
                                Texture texture = material.GetTexture(propertyName);
                                text = ((!((UnityEngine.Object)texture != (UnityEngine.Object)null)) ? "null" : (((UnityEngine.Object)texture).name + " (" + ((object)texture).GetType().Name + ")"));
                                break;
                            }
                    }
                }
                catch
                {
                }
                DebugLog($"[mat]   {propertyType} {propertyName} = {text}");
            }
            string[] shaderKeywords = material.shaderKeywords;
            foreach (string text2 in shaderKeywords)
            {
                DebugLog("[mat]   keyword " + text2);
            }
        }

        private static void TryApplyTerrainMaterial(ChunkRenderData data)
        {
            if ((UnityEngine.Object)data.Renderer == (UnityEngine.Object)null)
            {
                return;
            }
            if ((UnityEngine.Object)Instance != (UnityEngine.Object)null && Instance._debugMagenta)
            {
                Material orCreateDebugMaterial = Instance.GetOrCreateDebugMaterial();
                if ((UnityEngine.Object)orCreateDebugMaterial != (UnityEngine.Object)null)
                {
                    SetVoxelMaterial(data, orCreateDebugMaterial);
                }
                return;
            }
            if ((UnityEngine.Object)data.Heightmap == (UnityEngine.Object)null)
            {
                return;
            }
            EnsureHeightmapReflection();
            Material material = _materialInstanceField?.GetValue(data.Heightmap) as Material;
            if ((UnityEngine.Object)material == (UnityEngine.Object)null)
            {
                return;
            }
            SetVoxelMaterial(data, material);
            MirrorTerrainRendererProperties(data, material.GetFloat(WaterLevelId));
        }

        private static void SetVoxelMaterial(ChunkRenderData data, Material material)
        {
            Material[] materials = new Material[data.Mesh.subMeshCount];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = material;
            }
            ((Renderer)data.Renderer).sharedMaterials = materials;
        }

        private static void MirrorTerrainRendererProperties(ChunkRenderData data, float waterLevel)
        {
            MeshRenderer component = ((Component)data.Heightmap).GetComponent<MeshRenderer>();
            if ((UnityEngine.Object)component == (UnityEngine.Object)null)
            {
                return;
            }
            if (_terrainRendererProperties == null)
            {
                _terrainRendererProperties = new MaterialPropertyBlock();
            }
            component.GetPropertyBlock(_terrainRendererProperties);
            _terrainRendererProperties.SetFloat(WaterLevelId, waterLevel);
            ((Renderer)data.Renderer).SetPropertyBlock(_terrainRendererProperties, 2);
            _terrainRendererProperties.SetFloat(WaterLevelId, DryWaterLevel);
            ((Renderer)data.Renderer).SetPropertyBlock(_terrainRendererProperties, 0);
            if ((UnityEngine.Object)data.UndergroundMask != (UnityEngine.Object)null)
            {
                _terrainRendererProperties.SetTexture(ClearedMaskTexId, (Texture)data.UndergroundMask);
                ((Renderer)data.Renderer).SetPropertyBlock(_terrainRendererProperties, 1);
            }
            for (int i = 0; i < data.SubmeshPaintBands.Count; i++)
            {
                if (data.PaintBandMasks.TryGetValue(data.SubmeshPaintBands[i], out var value))
                {
                    _terrainRendererProperties.SetTexture(ClearedMaskTexId, (Texture)value);
                    ((Renderer)data.Renderer).SetPropertyBlock(_terrainRendererProperties, 3 + i);
                }
            }
        }
        private Material GetOrCreateDebugMaterial()
        {
            if ((UnityEngine.Object)_debugMaterial != (UnityEngine.Object)null)
            {
                return _debugMaterial;
            }
            Shader shader = Shader.Find("Unlit/Color") ?? Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Diffuse") ?? Shader.Find("Hidden/Internal-Colored");
            if ((UnityEngine.Object)shader == (UnityEngine.Object)null)
            {
                return null;
            }
            _debugMaterial = new Material(shader)
            {
                name = "TerraformVoxelDebugMagenta",
                color = Color.magenta
            };
            if (_debugMaterial.HasProperty("_Color"))
            {
                _debugMaterial.SetColor("_Color", Color.magenta);
            }
            return _debugMaterial;
        }

        private void ToggleNavOverlay()
        {
            _navOverlayOn = !_navOverlayOn;
            if (_navOverlayOn)
            {
                RefreshNavOverlay();
            }
            else if ((UnityEngine.Object)_navOverlay != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy(_navOverlay.GetComponent<MeshFilter>().sharedMesh);
                UnityEngine.Object.Destroy(_navOverlay);
                _navOverlay = null;
            }
            TerraformPlugin.Log.LogInfo((object)$"[navoverlay] {_navOverlayOn}");
        }

        private void RefreshNavOverlay()
        {
            if (!_navOverlayOn)
            {
                return;
            }
            NavMeshTriangulation navMeshTriangulation = NavMesh.CalculateTriangulation();
            if (navMeshTriangulation.vertices == null || navMeshTriangulation.vertices.Length == 0)
            {
                return;
            }
            if ((UnityEngine.Object)_navOverlay == (UnityEngine.Object)null)
            {
                _navOverlay = new GameObject("TerraformNavOverlay");
                _navOverlay.AddComponent<MeshFilter>();
                MeshRenderer meshRenderer = _navOverlay.AddComponent<MeshRenderer>();
                ((Renderer)meshRenderer).sharedMaterial = GetNavOverlayMaterial();
                ((Renderer)meshRenderer).shadowCastingMode = ShadowCastingMode.Off;
                ((Renderer)meshRenderer).receiveShadows = false;
            }
            Vector3[] array = new Vector3[navMeshTriangulation.vertices.Length];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = navMeshTriangulation.vertices[i] + Vector3.up * 0.15f;
            }
            Mesh mesh = new Mesh
            {
                name = "TerraformNavOverlay",
                indexFormat = IndexFormat.UInt32
            };
            mesh.SetVertices(array);
            mesh.SetTriangles(navMeshTriangulation.indices, 0);
            mesh.RecalculateNormals();
            MeshFilter component = _navOverlay.GetComponent<MeshFilter>();
            if ((UnityEngine.Object)component.sharedMesh != (UnityEngine.Object)null)
            {
                UnityEngine.Object.Destroy(component.sharedMesh);
            }
            component.sharedMesh = mesh;
        }

        private Material GetNavOverlayMaterial()
        {
            if ((UnityEngine.Object)_navOverlayMat != (UnityEngine.Object)null)
            {
                return _navOverlayMat;
            }
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Hidden/Internal-Colored");
            _navOverlayMat = new Material(shader)
            {
                name = "TerraformNavOverlayMat",
                color = new Color(0.15f, 1f, 0.3f, 0.45f)
            };
            if (_navOverlayMat.HasProperty("_Color"))
            {
                _navOverlayMat.SetColor("_Color", new Color(0.15f, 1f, 0.3f, 0.45f));
            }
            return _navOverlayMat;
        }

        // Union-find over triangle indices (path-halving find).
        private static int Uf_Find(int[] parent, int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        private static void Uf_Union(int[] parent, int a, int b)
        {
            int ra = Uf_Find(parent, a), rb = Uf_Find(parent, b);
            if (ra != rb) parent[ra] = rb;
        }

        // NavMesh connectivity near the player. Unions triangles that share an
        // edge, then reports islands for those whose centroid is within 25u. If the
        // player and the creature sit in different islands, that is the fragmentation.
        private void MeasureNavMeshFragmentation()
        {
            Player val = Player.m_localPlayer;
            if ((UnityEngine.Object)val == (UnityEngine.Object)null)
            {
                TerraformPlugin.Log.LogInfo((object)"[navfrag] no player");
                return;
            }
            Vector3 position = ((Component)val).transform.position;
            NavMeshTriangulation val2 = NavMesh.CalculateTriangulation();
            Vector3[] array = val2.vertices;
            int[] indices = val2.indices;
            int nextId = 0;
            Dictionary<long, int> weld = new Dictionary<long, int>();
            int WeldVertex(Vector3 v)
            {
                long key = (((long)Mathf.RoundToInt(v.x * 100f) & 0x1FFFFFL) << 42) | (((long)Mathf.RoundToInt(v.y * 100f) & 0x1FFFFFL) << 21) | ((long)Mathf.RoundToInt(v.z * 100f) & 0x1FFFFFL);
                if (!weld.TryGetValue(key, out int id))
                {
                    id = nextId++;
                    weld[key] = id;
                }
                return id;
            }
            List<int> list = new List<int>();
            List<Vector3> list2 = new List<Vector3>();
            for (int i = 0; i * 3 + 2 < indices.Length; i++)
            {
                int num2 = indices[i * 3];
                int num3 = indices[i * 3 + 1];
                int num4 = indices[i * 3 + 2];
                Vector3 val3 = (array[num2] + array[num3] + array[num4]) / 3f;
                float num5 = val3.x - position.x;
                float num6 = val3.z - position.z;
                if (!(num5 * num5 + num6 * num6 > 625f))
                {
                    list.Add(WeldVertex(array[num2]));
                    list.Add(WeldVertex(array[num3]));
                    list.Add(WeldVertex(array[num4]));
                    list2.Add(val3);
                }
            }
            int count = list2.Count;
            if (count == 0)
            {
                TerraformPlugin.Log.LogInfo((object)"[navfrag] no navmesh triangles within 25u");
                return;
            }
            int[] array2 = new int[count];
            for (int j = 0; j < count; j++)
            {
                array2[j] = j;
            }
            Dictionary<long, int> dictionary2 = new Dictionary<long, int>(count * 3);
            for (int k = 0; k < count; k++)
            {
                int num7 = list[k * 3];
                int num8 = list[k * 3 + 1];
                int num9 = list[k * 3 + 2];
                LinkEdge(dictionary2, array2, num7, num8, k);
                LinkEdge(dictionary2, array2, num8, num9, k);
                LinkEdge(dictionary2, array2, num9, num7, k);
            }
            Dictionary<int, int> compCount = new Dictionary<int, int>();
            Dictionary<int, float> dictionary3 = new Dictionary<int, float>();
            Dictionary<int, float> dictionary4 = new Dictionary<int, float>();
            for (int l = 0; l < count; l++)
            {
                int key = Uf_Find(array2, l);
                float y = list2[l].y;
                if (!compCount.ContainsKey(key))
                {
                    compCount[key] = 1;
                    dictionary3[key] = y;
                    dictionary4[key] = y;
                }
                else
                {
                    compCount[key]++;
                    dictionary3[key] = Mathf.Min(dictionary3[key], y);
                    dictionary4[key] = Mathf.Max(dictionary4[key], y);
                }
            }
            int num10 = NearestTri(list2, position);
            int item = ((num10 >= 0) ? Uf_Find(array2, num10) : (-1));
            Character val4 = null;
            float num11 = float.MaxValue;
            List<Character> allCharacters = Character.GetAllCharacters();
            for (int m = 0; m < allCharacters.Count; m++)
            {
                Character val5 = allCharacters[m];
                if ((UnityEngine.Object)val5 != (UnityEngine.Object)null && (UnityEngine.Object)val5 != (UnityEngine.Object)val && !(val5 is Player))
                {
                    float sqrMagnitude = (((Component)val5).transform.position - position).sqrMagnitude;
                    if (sqrMagnitude < num11)
                    {
                        num11 = sqrMagnitude;
                        val4 = val5;
                    }
                }
            }
            int item2 = -1;
            if ((UnityEngine.Object)val4 != (UnityEngine.Object)null)
            {
                int num12 = NearestTri(list2, ((Component)val4).transform.position);
                item2 = ((num12 >= 0) ? Uf_Find(array2, num12) : (-1));
            }
            TerraformPlugin.Log.LogInfo((object)$"[navfrag] within 25u: {count} triangles → {compCount.Count} ISLANDS  (playerIslandTris={((item >= 0) ? compCount[item] : 0)})");
            List<int> list3 = new List<int>(compCount.Keys);
            list3.Sort((int a, int b) => compCount[b].CompareTo(compCount[a]));
            for (int n = 0; n < list3.Count && n < 8; n++)
            {
                int num13 = list3[n];
                string text = ((num13 == item) ? " [PLAYER]" : ((num13 == item2) ? " [CREATURE]" : ""));
                TerraformPlugin.Log.LogInfo((object)$"[navfrag]   island {n}: {compCount[num13]} tris  Y={dictionary3[num13]:F2}..{dictionary4[num13]:F2}{text}");
            }
            if ((UnityEngine.Object)val4 != (UnityEngine.Object)null)
            {
                string text2 = ((item >= 0 && item == item2) ? "YES" : "NO");
                TerraformPlugin.Log.LogInfo((object)$"[navfrag] player & creature same island? {text2}  (creature dist={Mathf.Sqrt(num11):F1})");
            }
        }

        private static void LinkEdge(Dictionary<long, int> edge, int[] parent, int a, int b, int tri)
        {
            long key = ((a < b) ? ((long)a * 1000000L + b) : ((long)b * 1000000L + a));
            if (edge.TryGetValue(key, out var value))
            {
                Uf_Union(parent, tri, value);
            }
            else
            {
                edge[key] = tri;
            }
        }

        private static int NearestTri(List<Vector3> cent, Vector3 p)
        {
            int result = -1;
            float num = float.MaxValue;
            for (int i = 0; i < cent.Count; i++)
            {
                float sqrMagnitude = (cent[i] - p).sqrMagnitude;
                if (sqrMagnitude < num)
                {
                    num = sqrMagnitude;
                    result = i;
                }
            }
            return result;
        }
        // Does the player even sit on the navmesh? Logs the player's height against the
        // terrain, compares GetPath vs HavePath, and counts nearby navmesh
        // vertices and their Y-spread.
        private void ProbeNavMeshAtPlayer()
        {
            Player val = Player.m_localPlayer;
            if ((UnityEngine.Object)val == (UnityEngine.Object)null)
            {
                TerraformPlugin.Log.LogInfo((object)"[navprobe] no player");
                return;
            }
            Vector3 position = ((Component)val).transform.position;
            Heightmap.GetHeight(position, out var h);
            Vector3 pos = position;
            pos.y = 6000f;
            float num = VoxelGroundProbe.VoxelTopY(pos);
            TerraformPlugin.Log.LogInfo((object)($"[navprobe] playerY={position.y:F2} terrainY={h:F2} voxelTopY={num:F2} " + $"belowTerrainBy={h - position.y:F2}"));
            Pathfinding instance = Pathfinding.instance;
            if ((UnityEngine.Object)instance == (UnityEngine.Object)null)
            {
                TerraformPlugin.Log.LogInfo((object)"[navprobe] no Pathfinding instance");
                return;
            }
            Vector3 forward = ((Component)val).transform.forward;
            forward.y = 0f;
            forward = forward.normalized;
            Vector3 pos2 = position + forward * 4f;
            bool num2 = instance.HavePath(position, pos2, Pathfinding.AgentType.Humanoid);
            TerraformPlugin.Log.LogInfo((object)$"[navprobe] HavePath(pp→fwd4)={num2}");
            Character val2 = null;
            float num3 = float.MaxValue;
            List<Character> allCharacters = Character.GetAllCharacters();
            for (int i = 0; i < allCharacters.Count; i++)
            {
                Character val3 = allCharacters[i];
                if ((UnityEngine.Object)val3 != (UnityEngine.Object)null && (UnityEngine.Object)val3 != (UnityEngine.Object)val && !(val3 is Player))
                {
                    float sqrMagnitude = (((Component)val3).transform.position - position).sqrMagnitude;
                    if (sqrMagnitude < num3)
                    {
                        num3 = sqrMagnitude;
                        val2 = val3;
                    }
                }
            }
            if ((UnityEngine.Object)val2 != (UnityEngine.Object)null)
            {
                Vector3 position2 = ((Component)val2).transform.position;
                Pathfinding.AgentType pathAgentType = Pathfinding.AgentType.Humanoid;
                bool alerted = false;
                int num4 = -1;
                bool lastFindPathResult = false;
                string text = "?";
                BaseAI component = ((Component)val2).GetComponent<BaseAI>();
                if ((UnityEngine.Object)component != (UnityEngine.Object)null)
                {
                    try
                    {
                        alerted = component.IsAlerted();
                        pathAgentType = (Pathfinding.AgentType)AccessTools.Field(typeof(BaseAI), "m_pathAgentType").GetValue(component);
                        List<Vector3> list = AccessTools.Field(typeof(BaseAI), "m_path").GetValue(component) as List<Vector3>;
                        num4 = ((list != null) ? list.Count : (-1));
                        lastFindPathResult = (bool)AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult").GetValue(component);
                        MonsterAI component2 = ((Component)val2).GetComponent<MonsterAI>();
                        if ((UnityEngine.Object)component2 != (UnityEngine.Object)null)
                        {
                            Character val4 = AccessTools.Field(typeof(MonsterAI), "m_targetCreature").GetValue(component2) as Character;
                            text = ((!((UnityEngine.Object)val4 != (UnityEngine.Object)null)) ? "null" : ((UnityEngine.Object)val4).name);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        TerraformPlugin.Log.LogWarning((object)("[navprobe] AI reflect: " + ex.Message));
                    }
                }
                List<Vector3> list2 = new List<Vector3>();
                bool flag = instance.GetPath(position2, position, list2, pathAgentType, false, true, false);
                float num5 = ((list2.Count > 0) ? Vector3.Distance(list2[list2.Count - 1], position) : (-1f));
                float num6 = ((list2.Count > 0) ? Vector3.Distance(list2[0], position2) : (-1f));
                int num7 = 0;
                try
                {
                    num7 = (int)AccessTools.Method(typeof(Pathfinding), "GetAgentID", (System.Type[])null, (System.Type[])null).Invoke(instance, new object[1] { pathAgentType });
                }
                catch
                {
                }
                NavMeshQueryFilter val5 = new NavMeshQueryFilter
                {
                    agentTypeID = num7,
                    areaMask = -1
                };
                bool flag2 = NavMesh.SamplePosition(position, out var hit, 2f, val5);
                bool flag3 = NavMesh.SamplePosition(position2, out var hit2, 2f, val5);
                TerraformPlugin.Log.LogInfo((object)($"[navprobe] creature='{((UnityEngine.Object)val2).name}' dist={Mathf.Sqrt(num3):F1} agent={pathAgentType} grounded={val2.IsOnGround()} " + $"alerted={alerted} target={text} aiPathCount={num4} aiLastPathOk={lastFindPathResult}"));
                TerraformPlugin.Log.LogInfo((object)$"[navprobe]   probe GetPath(creature→player)={flag} corners={list2.Count} startSnapDist={num6:F2} lastCornerDistToPlayer={num5:F2}");
                TerraformPlugin.Log.LogInfo((object)$"[navprobe]   navCoverage@player={flag2} (dist={(flag2 ? Vector3.Distance(hit.position, position) : (-1f)):F2})  @creature={flag3} (dist={(flag3 ? Vector3.Distance(hit2.position, position2) : (-1f)):F2})  [agentId={num7}]");
                VoxelGroundProbe.NearestGroundY(position, out var groundY);
                TerraformPlugin.Log.LogInfo((object)$"[navprobe]   GroundHeight@player={groundY:F2} playerY={position.y:F2} raised={position.y < groundY}");
                if (list2.Count > 0)
                {
                    TerraformPlugin.Log.LogInfo((object)("[navprobe]   playerPos=" + position.ToString("F2") + " creaturePos=" + position2.ToString("F2") + " pathFirst=" + list2[0].ToString("F2") + " pathLast=" + list2[list2.Count - 1].ToString("F2")));
                }
            }
            else
            {
                TerraformPlugin.Log.LogInfo((object)"[navprobe] no nearby creature");
            }
            NavMeshTriangulation val6 = NavMesh.CalculateTriangulation();
            List<float> list3 = new List<float>();
            List<int> list4 = new List<int>();
            int num8 = 0;
            for (int j = 0; j < val6.vertices.Length; j++)
            {
                Vector3 val7 = val6.vertices[j];
                float num9 = val7.x - position.x;
                float num10 = val7.z - position.z;
                if (!(num9 * num9 + num10 * num10 > 16f))
                {
                    num8++;
                    int num11 = -1;
                    for (int k = 0; k < list3.Count; k++)
                    {
                        if (Mathf.Abs(list3[k] - val7.y) < 1.5f)
                        {
                            num11 = k;
                            break;
                        }
                    }
                    if (num11 < 0)
                    {
                        list3.Add(val7.y);
                        list4.Add(1);
                        continue;
                    }
                    list3[num11] = (list3[num11] * list4[num11] + val7.y) / (list4[num11] + 1);
                    list4[num11]++;
                }
            }
            TerraformPlugin.Log.LogInfo((object)$"[navprobe] navmesh verts within 4u XZ: {num8} → {list3.Count} Y-band(s)");
            for (int l = 0; l < list3.Count; l++)
            {
                TerraformPlugin.Log.LogInfo((object)$"[navprobe]   band Y≈{list3[l]:F2}  ({list4[l]} verts)");
            }
            TerraformPlugin.Log.LogInfo((object)"[navprobe] (poked tiles; if 0 bands, wait ~1s and press again)");
        }
    }
}
