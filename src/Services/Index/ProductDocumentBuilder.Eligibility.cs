/*
 * Selects the products the index holds, those published, not deleted and visible individually, by
 * counting them and by handing out their ids in ascending pages keyed on the last id seen. It also
 * turns a product's specification mappings into searchable "Group: value" strings, using the
 * batch's preloaded options, attributes and localized values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Search.Elastic.Services.Index;

public partial class ProductDocumentBuilder : IProductDocumentBuilder
{
    /// <summary>
    /// Uses the same filter as GetEligibleProductIdsAsync without the id bound, so the count equals
    /// the total that paging through the ids walks over.
    /// </summary>
    public async Task<int> CountEligibleProductsAsync(CancellationToken cancellationToken = default)
    {
        return await _productRepository.Table
            .Where(p => p.Published && !p.Deleted && p.VisibleIndividually)
            .CountAsync(cancellationToken);
    }

    /// <summary>
    /// Pages by id rather than by offset: with afterId 0 and take 3 it may return 4, 9 and 11, and
    /// the caller then passes 11 to get the next page, so rows added or removed meanwhile do not
    /// shift later pages.
    /// </summary>
    public async Task<IList<int>> GetEligibleProductIdsAsync(int afterId, int take, CancellationToken cancellationToken = default)
    {
        // A zero or negative page size returns an empty list without querying.
        if (take <= 0)
            return new List<int>();

        return await _productRepository.Table
            .Where(p => p.Published && !p.Deleted && p.VisibleIndividually && p.Id > afterId)
            .OrderBy(p => p.Id)
            .Select(p => p.Id)
            .Take(take)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Lazy iterator. A mapping whose option is not in OptionsById is skipped, custom text mappings
    /// included, because the group name is found through the option's attribute.
    /// </summary>
    private static IEnumerable<string> GetSpecificationValues(
        IEnumerable<ProductSpecificationAttribute> mappings,
        int languageId,
        SpecificationData data)
    {
        foreach (var mapping in mappings)
        {
            if (!data.OptionsById.TryGetValue(mapping.SpecificationAttributeOptionId, out var option))
                continue;

            string value;
            // Option mappings yield the localized option name, custom text and HTML mappings yield
            // the localized custom value with HTML removed, and any other type yields nothing.
            switch (mapping.AttributeTypeId)
            {
                case (int)SpecificationAttributeType.Option:
                    value = NormalizeWhitespace(data.OptionLocalizedValues.Get(option.Id, languageId, nameof(SpecificationAttributeOption.Name), option.Name));
                    break;

                case (int)SpecificationAttributeType.CustomText:
                case (int)SpecificationAttributeType.CustomHtmlText:
                    value = StripHtml(data.MappingLocalizedValues.Get(mapping.Id, languageId, nameof(ProductSpecificationAttribute.CustomValue), mapping.CustomValue));
                    break;

                default:
                    continue;
            }

            if (value.Length == 0)
                continue;

            // When the attribute is not loaded, the bare value is returned, e.g. "Red" instead of
            // "Color: Red".
            var groupName = data.AttributesById.TryGetValue(option.SpecificationAttributeId, out var attribute)
                ? NormalizeWhitespace(data.AttributeLocalizedValues.Get(attribute.Id, languageId, nameof(SpecificationAttribute.Name), attribute.Name))
                : string.Empty;

            yield return groupName.Length > 0 ? $"{groupName}: {value}" : value;
        }
    }
}
