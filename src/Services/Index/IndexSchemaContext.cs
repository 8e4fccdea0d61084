/*
 * Holds state only, with no behavior. The language and synonym lists default to empty lists, the
 * result window defaults to the plugin default, and index settings are allowed unless switched
 * off.
 */
using System.Collections.Generic;
using MelveVo.Plugin.Search.Elastic.Domain;
using Nop.Core.Domain.Localization;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

//settings + canonical language list + whether creating (rebuild) vs adopting an existing index
public class IndexSchemaContext
{
    public ElasticSearchSettings Settings { get; set; }

    public IndexMeta Meta { get; set; }

    public IList<Language> Languages { get; set; } = new List<Language>();

    public IList<ElasticSynonym> Synonyms { get; set; } = new List<ElasticSynonym>();

    public int MaxResultWindow { get; set; } = ElasticDefaults.DefaultMaxResultWindow;

    public bool AllowIndexSettings { get; set; } = true;

    public bool ForRebuild { get; set; }
}
