// Stand-in for nopCommerce: written from how the plug-in calls it.
namespace Nop.Web.Framework.Events;

/// <summary>Published once a page's model is prepared.</summary>
public class ModelPreparedEvent<TModel>
{
    public ModelPreparedEvent(TModel model)
    {
        Model = model;
    }

    public TModel Model { get; }
}
