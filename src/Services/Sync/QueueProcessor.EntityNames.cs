/*
 * Builds one string per entity ID for a single queue item kind, from the catalogue fields that
 * kind's index data depends on. IDs are read in chunks of 500 and only the needed columns are
 * projected. Each value is joined through LengthPrefixed. Deleted categories and manufacturers map
 * to null, and IDs with no catalogue row get no entry. Kinds not handled by the switch leave the
 * result empty.
 */
using MelveVo.Plugin.Search.Elastic.Data;
using MelveVo.Plugin.Search.Elastic.Domain;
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
    private async Task<Dictionary<int, string>> LoadEntityNamesAsync(IList<int> entityIds, QueueItemKind kind)
    {
        // If an ID appears twice in the input, its entry is simply overwritten with the same
        // value.
        var result = new Dictionary<int, string>();

        // Chunks of 500 keep the IN list of each query bounded. The switch runs per chunk, so one
        // kind applies to the whole call.
        foreach (var chunk in entityIds.Chunk(500))
        {
            switch (kind)
            {
                case QueueItemKind.Category:
                    // Besides the name, the parent ID and published flag go into a category's
                    // value.
                    var categories = await _categoryRepository.Table.Where(category => chunk.Contains(category.Id))
                        .Select(category => new { category.Id, category.Name, category.ParentCategoryId, category.Published, category.Deleted }).ToListAsync();
                    
                    // Deleted categories get a null value rather than no key, so the result tells
                    // a deleted entity apart from an ID that was not found.
                    foreach (var category in categories)
                        result[category.Id] = category.Deleted ? null! : LengthPrefixed(new[] { category.Name,
                            ToInvariant(category.ParentCategoryId),
                            FormatFlag(category.Published), FormatFlag(category.Deleted) });
                    break;

                case QueueItemKind.Manufacturer:
                    var manufacturers = await _manufacturerRepository.Table.Where(manufacturer => chunk.Contains(manufacturer.Id))
                        .Select(manufacturer => new { manufacturer.Id, manufacturer.Name, manufacturer.Published, manufacturer.Deleted }).ToListAsync();
                    
                    foreach (var manufacturer in manufacturers)
                        result[manufacturer.Id] = manufacturer.Deleted ? null! : LengthPrefixed(new[] { manufacturer.Name, 
                            FormatFlag(manufacturer.Published), FormatFlag(manufacturer.Deleted) });
                    break;

                // Tags and specification attributes carry only their name.
                case QueueItemKind.ProductTag:
                    var tags = await _productTagRepository.Table.Where(tag => chunk.Contains(tag.Id)).Select(tag => new { tag.Id, tag.Name })
                        .ToListAsync();
                    
                    foreach (var tag in tags)
                        result[tag.Id] = LengthPrefixed(new[] { tag.Name });
                    break;

                case QueueItemKind.SpecificationAttribute:
                    var attributes = await _specificationAttributeRepository.Table.Where(attribute => chunk.Contains(attribute.Id))
                        .Select(attribute => new { attribute.Id, attribute.Name }).ToListAsync();
                    foreach (var attribute in attributes)
                        result[attribute.Id] = LengthPrefixed(new[] { attribute.Name });
                    break;

                case QueueItemKind.SpecificationAttributeOption:
                    // Options add their owning attribute ID, so the attribute an option belongs to
                    // is part of its value.
                    var options = await _specificationAttributeOptionRepository.Table.Where(option => chunk.Contains(option.Id))
                        .Select(option => new { option.Id, option.Name, option.SpecificationAttributeId }).ToListAsync();
                    foreach (var option in options)
                        result[option.Id] = LengthPrefixed(new[] { option.Name, ToInvariant(option.SpecificationAttributeId) });
                    break;
            }
        }
        return result;
    }
}
