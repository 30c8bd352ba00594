/*
 * Bundles two arrays for meshing; the constructor stores the references as given, without copying
 * them.
 */
namespace Terraform.Voxel.Meshing
{
    public sealed class MeshingInput
    {
        public const int CellStride = 64;
        /// <summary>
        /// Corners per row are one more than cells, so a row of 64 cells gives 65 corners.
        /// </summary>
        public const int CornerStride = CellStride + 1;

        public readonly bool[] CellReplaced;
        public readonly float[] SurfaceLocalY;

        public MeshingInput(bool[] cellReplaced, float[] surfaceLocalY)
        {
            CellReplaced = cellReplaced;
            SurfaceLocalY = surfaceLocalY;
        }
    }
}
