/// <summary>
/// Holds the name, meshidhex and rightsstr strings as public fields; the constructor takes
/// meshidhex first.
/// </summary>
public class MeshItem
{
    public string name;
    public string meshidhex;
    public string rightsstr;

    public MeshItem(string meshidhex, string name, string rightsstr)
    {
        this.name = name;
        this.meshidhex = meshidhex;
        this.rightsstr = rightsstr;
    }
}
