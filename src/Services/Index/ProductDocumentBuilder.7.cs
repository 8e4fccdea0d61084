using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Search.Elastic.Constants;
using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Models;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Search.Elastic.Services.Index
{
	public partial class ProductDocumentBuilder : IProductDocumentBuilder
	{
		public async Task<BuildData> BuildAsync(IList<Product> products, List<int> languageIds, CancellationToken cancellationToken)
		{
			var data = new BuildData { LanguageIds = languageIds, MultipleLanguages = languageIds.Count >= 2 };
			var productIds = products.Select(product => product.Id).ToList();
			var activeOnly = new List<string>() { "Active" };

			var flat = await GetAsync<Product>(products
				.Where(product => product.ProductTypeId == (int)ProductType.GroupedProduct)
				.Select(product => product.Id)
				.ToList(), batch => {
					return from product in _productRepository.Table
						   where batch.Contains(product.ParentGroupedProductId) && product.Deleted == false
						   select product;
				},
			cancellationToken);

			var children = flat
				.Where(child => child.Id != child.ParentGroupedProductId)
				.OrderBy(child => child.DisplayOrder)
				.ThenBy(child => child.Id)
				.ToList();

			data.GroupChildren = children
				.ToLookup(child => child.ParentGroupedProductId, child => child.Id);

			var published = children.Where(child => child.Published).ToList();

			data.ActiveGroupChildren = published.ToLookup(child => child.ParentGroupedProductId);

			data.ActiveGroupChildrenLength = published.Count;

			var ids = published.Select(child => child.Id).ToList();

			var publishedActive = new List<string>() { "Active", FilterKeys.Published, FilterKeys.Deleted };
			if (_settings.SearchMetaKeywords)
			{
				publishedActive.Add(FilterKeys.MetaKeywords);
			}

			data.Aggregations = await GetAggregationsAsync(TableName.Product, productIds, publishedActive, data, cancellationToken);

			data.ActiveGroupAggregations = await GetAggregationsAsync(TableName.Product, ids, activeOnly, data, cancellationToken);

			var productCategories = await GetAsync<ProductCategory>(productIds, batch => {
				return from mapping in _productCategoryRepository.Table
					   where batch.Contains(mapping.ProductId)
					   select mapping;
			},
			cancellationToken);

			data.CategoryIdsByProduct = productCategories
				.OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id)
				.ToLookup(mapping => mapping.ProductId);

			data.Categories = productCategories.Any() 
				? await SelectCategories(cancellationToken) : new Dictionary<int, CategoryItem>();

			data.Paths = new Dictionary<int, IList<int>>();
			foreach (var categories in data.CategoryIdsByProduct)
			{
				data.Paths[categories.Key] = Path(categories.Select(mapping => mapping.CategoryId), data.Categories);
			}

			var cIds = data.Paths.Values.SelectMany(path => path).Where(categoryId => data.Categories.ContainsKey(categoryId));

			data.CategoryAggregations = await GetAggregationsAsync(TableName.Category, cIds, activeOnly, data, cancellationToken);

			var productManufacturers = await GetAsync<ProductManufacturer>(productIds, batch => {
				return from mapping in _productManufacturerRepository.Table
					   where batch.Contains(mapping.ProductId)
					   select mapping;
			},
			cancellationToken);

			data.ManufacturerIdsByProduct = productManufacturers
				.OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id)
				.ToLookup(mapping => mapping.ProductId);

			var manufacturers = await GetAsync(
				productManufacturers.Select(mapping => mapping.ManufacturerId).ToList(),
				batch => {
					return from manufacturer in _manufacturerRepository.Table
						   where batch.Contains(manufacturer.Id) && manufacturer.Deleted == false
						   select new { manufacturer.Id, manufacturer.Name };
				},
				cancellationToken);

			data.Manufacturers = manufacturers.ToDictionary(manufacturer => manufacturer.Id, manufacturer => manufacturer.Name);

			data.ManufacturerAggregations = await GetAggregationsAsync(TableName.Manufacturer, data.Manufacturers.Keys, activeOnly, data, cancellationToken);

			var productProductTagMappings = await GetAsync<ProductProductTagMapping>(productIds, batch => {
				return from mapping in _productProductTagMappingRepository.Table
					   where batch.Contains(mapping.ProductId)
					   select mapping;
			},
			cancellationToken);

			data.ProductProductTagMappings = productProductTagMappings
				.OrderBy(mapping => mapping.Id)
				.ToLookup(mapping => mapping.ProductId);

			var productTags = await GetAsync(
				productProductTagMappings.Select(mapping => mapping.ProductTagId).ToList(),
				batch => {
					return from tag in _productTagRepository.Table
						   where batch.Contains(tag.Id)
						   select new { tag.Id, tag.Name };
				},
				cancellationToken);

			data.Tags = productTags.ToDictionary(tag => tag.Id, tag => tag.Name);

			data.TagAggregations = await GetAggregationsAsync(TableName.Tag, data.Tags.Keys, activeOnly, data, cancellationToken);

			var specificationAttributeMappings = await GetAsync<ProductSpecificationAttribute>(productIds, batch => {
				return from mapping in _productSpecificationAttributeRepository.Table
					   where batch.Contains(mapping.ProductId) && mapping.ShowOnProductPage == true
					   select mapping;
			},
			cancellationToken);

			data.ProductSpecificationAttributes = specificationAttributeMappings
				.OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id)
				.ToLookup(mapping => mapping.ProductId);

			var specificationOptions = await GetAsync<SpecificationAttributeOption>(
				specificationAttributeMappings.Select(mapping => mapping.SpecificationAttributeOptionId).ToList(),
				batch => {
					return from option in _specificationAttributeOptionRepository.Table
						   where batch.Contains(option.Id)
						   select option;
				},
				cancellationToken);

			data.SpecificationOptions = specificationOptions.ToDictionary(option => option.Id);

			var specificationAttributes = await GetAsync<SpecificationAttribute>(
				specificationOptions.Select(option => option.SpecificationAttributeId).ToList(),
				batch => {
					return from attribute in _specificationAttributeRepository.Table
						   where batch.Contains(attribute.Id)
						   select attribute;
				},
				cancellationToken);

			data.SpecificationAttributes = specificationAttributes.ToDictionary(attribute => attribute.Id);

			data.SpecificationAttributeAggregations = await GetAggregationsAsync(
				TableName.SpecificationAttribute, data.SpecificationAttributes.Keys, activeOnly, data, cancellationToken);

			data.SpecificationOptionAggregations = await GetAggregationsAsync(TableName.SpecificationAttributeOption,
				specificationAttributeMappings
					.Where(mapping => mapping.AttributeTypeId == (int)SpecificationAttributeType.Option)
					.Select(mapping => mapping.SpecificationAttributeOptionId).ToList(),
				activeOnly, data, cancellationToken);


			data.SpecificationAttributeCustomValueAggregations = await GetAggregationsAsync(TableName.SpecificationAttributeCustomValue,
				specificationAttributeMappings
					.Where(mapping => IsCustomValueType(mapping.AttributeTypeId))
					.Select(mapping => mapping.Id).ToList(),
				new List<string>() { "CustomValue" }, data, cancellationToken);

			var productInventoryCombinations = await GetAsync(
				productIds.Concat(ids), batch => {
					return from combination in _productAttributeCombinationRepository.Table
						   where batch.Contains(combination.ProductId)
						   select new
						   {
							   combination.Id,
							   combination.ProductId,
							   combination.Sku,
							   combination.ManufacturerPartNumber,
							   combination.Gtin,
							   combination.StockQuantity,
							   combination.AllowOutOfStockOrders
						   };
				}, cancellationToken);

			data.ProductInventoryCombinationsGroup = productInventoryCombinations.OrderBy(combination => combination.Id).ToLookup(combination => combination.ProductId, combination => new CombinationInfo()
			{
				Sku = combination.Sku,
				ManufacturerPartNumber = combination.ManufacturerPartNumber,
				Gtin = combination.Gtin,
				StockQuantity = combination.StockQuantity,
				AllowOutOfStockOrders = combination.AllowOutOfStockOrders
			});

			var productInventories = await GetAsync(
				products.Concat(published).Where(product => product.ManageInventoryMethodId == (int)ManageInventoryMethod.ManageStock && product.UseMultipleWarehouses).Select(product => product.Id).ToList(), 
				batch => {
					return from inventory in _productWarehouseInventoryRepository.Table
						   where batch.Contains(inventory.ProductId)
						   select new { inventory.ProductId, inventory.StockQuantity, inventory.ReservedQuantity };
				}, cancellationToken);

			data.ProductInventory = productInventories.GroupBy(inventory => inventory.ProductId).ToDictionary(group => group.Key, group => {
				return group.Sum(inventory => inventory.StockQuantity - inventory.ReservedQuantity);
			});

			var storeMappings = await GetAsync(
				products.Where(product => product.LimitedToStores).Select(product => product.Id).ToList(),
				batch => {
					return from mapping in _storeMappingRepository.Table
						   where mapping.EntityName == nameof(Product) && batch.Contains(mapping.EntityId)
						   select new { mapping.EntityId, mapping.StoreId };
				}, cancellationToken);

			data.Stores = storeMappings.Where(mapping => mapping.StoreId > 0).ToLookup(mapping => mapping.EntityId, mapping => mapping.StoreId);

			var aclMappings = await GetAsync(
				products.Where(product => product.SubjectToAcl).Select(product => product.Id).ToList(),
				batch => {
					return from acl in _aclRepository.Table
						   where acl.EntityName == nameof(Product) && batch.Contains(acl.EntityId)
						   select new { acl.EntityId, acl.CustomerRoleId };
				}, cancellationToken);

			data.CustomerRoles = aclMappings.Where(acl => acl.CustomerRoleId > 0).ToLookup(acl => acl.EntityId, acl => acl.CustomerRoleId);

			data.ProductStats = await GetStatsAsync(productIds);

			data.MinPrice = await MinPrice(products, data.ProductStats);

			return data;
		}
	}
}
