// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Infrastructure;

public class NopFileProvider : INopFileProvider
{
    private readonly string _root;

    public NopFileProvider(string root)
    {
        _root = root;
    }

    public string MapPath(string path)
    {
        path = path.Replace("~/", "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(_root, path);
    }

    public string GetFileName(string path) => Path.GetFileName(path);
}
