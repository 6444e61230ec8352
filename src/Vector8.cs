/// <summary>
/// Eight plain float components: x through w, then a through d.
/// </summary>
public struct Vector8 {
    public float x;
    public float y;
    public float z;
    public float w;
    public float a;
    public float b;
    public float c;
    public float d;
}
