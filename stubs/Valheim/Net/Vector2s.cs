// Stand-in for Valheim's Vector2s, not the real game: a pair of integer grid coordinates (zone x, y).
public struct Vector2s
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
