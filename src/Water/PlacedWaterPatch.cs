/*
 * Harmony prefixes hand a LiquidVolume's work to its PlacedWater component when it has one, and
 * let the original method run otherwise. The Awake prefix attaches the component first; every
 * later prefix asks PlacedWater.TryGet for it and, on a hit, calls the matching PlacedWater method
 * and returns false so the original is skipped. PlacedWaterDepth keeps one command buffer on the
 * main camera and records it again on each Update call. Each recording copies the camera depth
 * into a float render texture and then draws the given water renderers into it.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace Terraform.Water
{
    // A liquid volume that carries PlacedWater hands its ground sampling, flow, meshing, surface
    // query and persistence to that component.
    [HarmonyPatch(typeof(LiquidVolume), "Awake")]
    internal static class PlacedWaterAwakePatch
    {
        /// <summary>
        /// A Harmony prefix runs before the original Awake, so the component is attached before the
        /// volume's own setup runs.
        /// </summary>
        private static void Prefix(LiquidVolume __instance)
        {
            var placed = __instance.GetComponent<PlacedWater>();
            if (placed != null) placed.Attach(__instance);
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "UpdateHeights")]
    internal static class PlacedWaterGroundPatch
    {
        /// <summary>
        /// Returning false skips the original height sampling for placed volumes; volumes without
        /// PlacedWater run it unchanged.
        /// </summary>
        private static bool Prefix(LiquidVolume __instance) => !PlacedWater.TryGet(__instance, out _);
    }

    [HarmonyPatch(typeof(LiquidVolume), "EvenDepth")]
    internal static class PlacedWaterFlowPatch
    {
        /// <summary>
        /// The two cell indices of the original EvenDepth call are passed unchanged to Flow.
        /// </summary>
        private static bool Prefix(LiquidVolume __instance, int index0, int index1)
        {
            if (!PlacedWater.TryGet(__instance, out var placed)) return true;
            placed.Flow(index0, index1);
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "PrebuildMesh")]
    internal static class PlacedWaterMeshDataPatch
    {
        private static bool Prefix(LiquidVolume __instance)
        {
            if (!PlacedWater.TryGet(__instance, out var placed)) return true;
            placed.BuildMeshData();
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "PostBuildMesh")]
    internal static class PlacedWaterMeshPatch
    {
        private static bool Prefix(LiquidVolume __instance)
        {
            if (!PlacedWater.TryGet(__instance, out var placed)) return true;
            placed.ApplyMesh();
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "GetSurface")]
    internal static class PlacedWaterSurfacePatch
    {
        /// <summary>
        /// GetCombinedLevel is static and takes only the point, so the placed instance serves only
        /// to decide whether to redirect; __result becomes the value the caller receives.
        /// </summary>
        private static bool Prefix(LiquidVolume __instance, Vector3 p, ref float __result)
        {
            if (!PlacedWater.TryGet(__instance, out _)) return true;
            __result = PlacedWater.GetCombinedLevel(p);
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "Save")]
    internal static class PlacedWaterSavePatch
    {
        private static bool Prefix(LiquidVolume __instance)
        {
            if (!PlacedWater.TryGet(__instance, out var placed)) return true;
            placed.Save();
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "Load")]
    internal static class PlacedWaterLoadPatch
    {
        private static bool Prefix(LiquidVolume __instance)
        {
            if (!PlacedWater.TryGet(__instance, out var placed)) return true;
            placed.Load();
            return false;
        }
    }

    [HarmonyPatch(typeof(LiquidVolume), "OnDestroy")]
    internal static class PlacedWaterDestroyPatch
    {
        /// <summary>
        /// This prefix returns nothing, so the original OnDestroy still runs, after the placed
        /// state has been saved.
        /// </summary>
        private static void Prefix(LiquidVolume __instance)
        {
            if (PlacedWater.TryGet(__instance, out var placed)) placed.Save();
        }
    }

    // Renders the camera's depth followed by the placed water surfaces into a texture that the
    // water material samples as its depth texture.
    public static class PlacedWaterDepth
    {
        private const string ShaderName = "tfm_water_depth";
        /// <summary>
        /// Pass indices into the depth shader: 0 copies the camera depth and 1 writes water
        /// surfaces.
        /// </summary>
        private const int CopyPass = 0;
        private const int WaterPass = 1;
        /// <summary>
        /// The buffer executes just before forward transparent geometry is drawn.
        /// </summary>
        private const CameraEvent Event = CameraEvent.BeforeForwardAlpha;
        private static readonly int DepthTextureId = Shader.PropertyToID("_CameraDepthTexture");
        private static readonly int ShoreOffsetId = Shader.PropertyToID("_ShoreOffset");
        /// <summary>
        /// Material setup sends the shader this cut minus MinVisibleDepth, 0.15 - 0.05 = 0.10, as
        /// _ShoreOffset.
        /// </summary>
        private const float ShaderShoreCut = 0.15f;
        public const float MinVisibleDepth = 0.05f;

        private static Material _depthMaterial;
        /// <summary>
        /// Once set, EnsureMaterial never tries to load the shader again.
        /// </summary>
        private static bool _loadFailed;

        /// <summary>
        /// The buffer, the camera it is attached to, the render target and the material bound to it
        /// are shared by all callers.
        /// </summary>
        private static CommandBuffer _commands;
        private static Camera _camera;
        private static RenderTexture _target;
        private static Material _boundMaterial;

        /// <summary>
        /// Returns false when there is no water material, no usable depth shader or no main camera,
        /// and then records nothing. Otherwise it re-records the attached buffer, which the camera
        /// executes at its event.
        /// </summary>
        public static bool Update(Material waterMaterial,
            System.Collections.Generic.IReadOnlyList<Renderer> renderers)
        {
            if (waterMaterial == null || !EnsureMaterial()) return false;
            var camera = Utils.GetMainCamera();
            if (camera == null) return false;

            AttachTo(camera);
            EnsureTarget(camera, waterMaterial);
            // The same buffer stays attached across frames, so without clearing it the commands of
            // every call would pile up.
            _commands.Clear();
            _commands.SetRenderTarget(_target);
            // A three-vertex procedural draw runs the copy pass first, so the water pass then
            // draws over the camera's depth.
            _commands.DrawProcedural(Matrix4x4.identity, _depthMaterial, CopyPass, MeshTopology.Triangles, 3);
            // There are no placed volumes in range: the bound texture is the camera's depth alone.
            if (renderers.Count == 0) return true;
            // Draws submesh 0 of each renderer with the water pass.
            foreach (var renderer in renderers) _commands.DrawRenderer(renderer, _depthMaterial, 0, WaterPass);
            return true;
        }

        private static bool EnsureMaterial()
        {
            if (_depthMaterial != null) return true;
            if (_loadFailed) return false;

            var shader = Assets.TerraformBundle.Load<Shader>(ShaderName);
            if (shader == null || !shader.isSupported)
            {
                _loadFailed = true;
                TerraformPlugin.Log.LogError($"[water] Depth shader unavailable (supported={shader != null && shader.isSupported}); placed water keeps the camera-dependent shoreline.");
                return false;
            }
            _depthMaterial = new Material(shader) { name = "TerraformPlacedWaterDepth" };
            _depthMaterial.SetFloat(ShoreOffsetId, ShaderShoreCut - MinVisibleDepth);
            _commands = new CommandBuffer { name = "Terraform placed water depth" };
            return true;
        }

        private static void AttachTo(Camera camera)
        {
            if (_camera == camera) return;
            if (_camera != null) _camera.RemoveCommandBuffer(Event, _commands);
            _camera = camera;
            // The flag is OR-ed in so any depth modes already set on the camera are kept.
            _camera.depthTextureMode |= DepthTextureMode.Depth;
            _camera.AddCommandBuffer(Event, _commands);
        }

        private static void EnsureTarget(Camera camera, Material waterMaterial)
        {
            var width = camera.pixelWidth;
            var height = camera.pixelHeight;
            // The texture is recreated whenever the camera's pixel size changes; RFloat holds a
            // single float depth per pixel, and point filtering keeps neighbouring depths from
            // being blended.
            if (_target == null || _target.width != width || _target.height != height)
            {
                // The old texture is released and destroyed before it is replaced.
                if (_target != null) { _target.Release(); UnityEngine.Object.Destroy(_target); }
                _target = new RenderTexture(width, height, 0, RenderTextureFormat.RFloat)
                          { name = "TerraformPlacedWaterDepth", filterMode = FilterMode.Point };
                _target.Create();
                _boundMaterial = null; // a new texture means rebinding
            }
            // Bind once per texture instead of once per water body per frame.
            if (_boundMaterial == waterMaterial) return;
            // Sets the texture under the _CameraDepthTexture name on this material only, so the
            // water material reads it in place of the global camera depth.
            waterMaterial.SetTexture(DepthTextureId, _target);
            _boundMaterial = waterMaterial;
        }
    }
}
