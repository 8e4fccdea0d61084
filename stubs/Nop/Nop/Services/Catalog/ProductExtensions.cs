// Stand-in for nopCommerce: written from how the plug-in calls it.
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Services.Catalog;

public static class ProductExtensions
{
    /// <summary>
    /// Orders products by the stock sort: name (localized in the language), price, newest first,
    /// or position (display order); the id breaks ties.
    /// </summary>
    public static IQueryable<Product> OrderBy(IQueryable<Product> productsQuery,
        IRepository<LocalizedProperty> localizedPropertyRepository, Language currentLanguage, ProductSortingEnum orderBy)
    {
        if (orderBy is ProductSortingEnum.NameAsc or ProductSortingEnum.NameDesc)
        {
            var languageId = currentLanguage?.Id ?? 0;
            var names = localizedPropertyRepository.Table.Where(lp => lp.LanguageId == languageId &&
                lp.LocaleKeyGroup == nameof(Product) && lp.LocaleKey == nameof(Product.Name) && lp.LocaleValue != "");
            var ordered = orderBy == ProductSortingEnum.NameAsc
                ? productsQuery.OrderBy(p => names.Where(lp => lp.EntityId == p.Id).Select(lp => lp.LocaleValue).FirstOrDefault() ?? p.Name)
                : productsQuery.OrderByDescending(p => names.Where(lp => lp.EntityId == p.Id).Select(lp => lp.LocaleValue).FirstOrDefault() ?? p.Name);

            return ordered.ThenBy(p => p.Id);
        }

        return orderBy switch
        {
            ProductSortingEnum.PriceAsc => productsQuery.OrderBy(p => p.Price).ThenBy(p => p.Id),
            ProductSortingEnum.PriceDesc => productsQuery.OrderByDescending(p => p.Price).ThenBy(p => p.Id),
            ProductSortingEnum.CreatedOn => productsQuery.OrderByDescending(p => p.CreatedOnUtc).ThenBy(p => p.Id),
            _ => productsQuery.OrderBy(p => p.DisplayOrder).ThenBy(p => p.Id)
        };
    }
}
