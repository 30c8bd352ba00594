namespace Terraform.Water
{
    // Bucket water is counted in quarter cubic metres.
    public static class BucketWaterMath
    {
        // How much one bucket holds; ModConfig sets it from Water.BucketCapacity (m3 / 0.25).
        // Starts at that setting's default (4 m3) so code running before the config binds sees a real bucket.
        public static float Capacity = 16f;
    }
}
