/*
 * Entity that holds a synonym rule string for a language, with an enabled flag and a display
 * order.
 */
using Nop.Core;

namespace MelveVo.Plugin.Search.Elastic.Domain;

public class ElasticSynonym : BaseEntity
{
    public int LanguageId
    {
        get; set;
    }

    public string Rule
    {
        get; set;
    }

    public bool Enabled
    {
        get; set;
    }

    public int DisplayOrder
    {
        get; set;
    }
}
