// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Core.Infrastructure;

public interface INopFileProvider
{
    /// <summary>Maps a virtual path ("~/x") to a physical path under the application's root.</summary>
    string MapPath(string path);

    string GetFileName(string path);
}
