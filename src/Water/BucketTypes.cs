/*
 * Declares the bucket action and outcome codes, plus two small records for water stream cells and
 * falls, each located by integer X and Z.
 */
namespace Terraform.Water;

public enum BucketAction
{
    Pour = 0,
    Collect = 1,
    NaturalPour = 2,
    NaturalFill = 3,
}

public enum BucketOutcome
{
    Synced = 0,
    Poured = 1,
    Filled = 2,
    Empty = 3,
    Full = 4,
    NowhereToSettle = 5,
    NoWater = 6,
}

internal struct WaterStreamCell
{
    public int X;
    public int Z;
    public float FloorY;
    public int Strength;
}

internal struct WaterStreamFall
{
    public int X;
    public int Z;
    public float TopY;
    public float BottomY;
}
