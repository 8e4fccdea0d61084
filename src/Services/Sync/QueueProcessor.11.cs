using MelveVo.Plugin.Search.Elastic.Data;
using EntityKind = MelveVo.Plugin.Search.Elastic.Domain.QueueItemKind;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync;

/// <summary>
/// Implementation of <see cref="IQueueProcessor"/>.
/// </summary>
public partial class QueueProcessor : IQueueProcessor
{
    /// <summary>
    /// Fetches names by entity IDs and entity type.
    /// </summary>
    private async Task<Dictionary<int, string>> FetchNamesByIdsAndKinds(IList<int> entityIds, EntityKind kind)
    {
        var result = new Dictionary<int, string>();

        foreach (var chunk in entityIds.Chunk(500))
        {
            switch (kind)
            {
                case EntityKind.Category:
                    var categories = await _categoryRepository.Table.Where(c => chunk.Contains(c.Id))
                        .Select(c => new { c.Id, c.Name, c.ParentCategoryId, c.Published, c.Deleted }).ToListAsync();
                    
                    foreach (var c in categories)
                        result[c.Id] = c.Deleted ? null! : JoinNameParts(new[] { c.Name,
                            FormatId(c.ParentCategoryId),
                            FormatFlag(c.Published), FormatFlag(c.Deleted) });
                    break;

                case EntityKind.Manufacturer:
                    var manufacturers = await _manufacturerRepository.Table.Where(m => chunk.Contains(m.Id))
                        .Select(m => new { m.Id, m.Name, m.Published, m.Deleted }).ToListAsync();
                    
                    foreach (var m in manufacturers)
                        result[m.Id] = m.Deleted ? null! : JoinNameParts(new[] { m.Name, 
                            FormatFlag(m.Published), FormatFlag(m.Deleted) });
                    break;

                case EntityKind.ProductTag:
                    var tags = await _productTagRepository.Table.Where(t => chunk.Contains(t.Id)).Select(t => new { t.Id, t.Name })
                        .ToListAsync();
                    
                    foreach (var t in tags)
                        result[t.Id] = JoinNameParts(new[] { t.Name });
                    break;

                case EntityKind.SpecificationAttribute:
                    var attributes = await _specificationAttributeRepository.Table.Where(a => chunk.Contains(a.Id))
                        .Select(a => new { a.Id, a.Name }).ToListAsync();
                    foreach (var a in attributes)
                        result[a.Id] = JoinNameParts(new[] { a.Name });
                    break;

                case EntityKind.SpecificationAttributeOption:
                    var options = await _specificationAttributeOptionRepository.Table.Where(o => chunk.Contains(o.Id))
                        .Select(o => new { o.Id, o.Name, o.SpecificationAttributeId }).ToListAsync();
                    foreach (var o in options)
                        result[o.Id] = JoinNameParts(new[] { o.Name, FormatId(o.SpecificationAttributeId) });
                    break;
            }
        }
        return result;
    }
}
