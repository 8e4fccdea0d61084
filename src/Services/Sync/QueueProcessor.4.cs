using MelveVo.Plugin.Search.Elastic.Domain;
using MelveVo.Plugin.Search.Elastic.Infrastructure;
using LinqToDB;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Security;
using Nop.Services.Seo;
using BulkRequest = MelveVo.Plugin.Search.Elastic.Domain.BulkRequest;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    /// <summary>
    /// Represents queue processor
    /// </summary>
    /// <remarks>
    /// Initializes a new instance of the <see cref="QueueProcessor"/> class.
    /// </remarks>
    public partial class QueueProcessor(AppSettings appSettings,
        BaseApiService<
            BulkRequest,
            BulkResponse> baseService,
        IAclService aclService,
        IDeleteService deleteService,
        ILogger logger,
        IPriceFormatter priceFormatter,
        IProductElasticService productElasticService,
        IProductTemplateService productTemplateService,
        IProductService productService,
        IQueueRecordService queueRecordService,
        IRepository<Category> categoryRepository,
        IRepository<ElasticQueueRecord> elasticQueueRecordRepository,
        IRepository<Language> languageRepository,
        IRepository<Manufacturer> manufacturerRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductManufacturer> productManufacturerRepository,
        IRepository<ProductProductTagMapping> productProductTagMappingRepository,
        IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<ProductTag> productTagRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository,
        IRepository<StateProvince> stateProvinceRepository,
        IRepository<UrlRecord> urlRecordRepository) : IQueueProcessor
    {
        #region Methods

        private async Task<IEnumerable<KeyValuePair<int, int>>> GetCategoryMappingsAsync(int[] chunk)
        {
            var query = from mapping in productCategoryRepository.Table
                where chunk.Contains(mapping.CategoryId)
                select new
                {
                    mapping.CategoryId,
                    mapping.ProductId
                };

            return (await query.ToListAsync()).Select(mapping => new KeyValuePair<int, int>(mapping.CategoryId, mapping.ProductId));
        }

        private async Task<IEnumerable<KeyValuePair<int, int>>> GetManufacturerMappingsAsync(int[] chunk)
        {
            var query = from mapping in productManufacturerRepository.Table
                where chunk.Contains(mapping.ManufacturerId)
                select new
                {
                    mapping.ManufacturerId,
                    mapping.ProductId
                };

            return (await query.ToListAsync()).Select(mapping => new KeyValuePair<int, int>(mapping.ManufacturerId, mapping.ProductId));
        }

        private async Task<IEnumerable<KeyValuePair<int, int>>> GetProductTagMappingsAsync(int[] chunk)
        {
            var query = from mapping in productProductTagMappingRepository.Table
                where chunk.Contains(mapping.ProductTagId)
                select new
                {
                    mapping.ProductTagId,
                    mapping.ProductId
                };

            return (await query.ToListAsync()).Select(mapping => new KeyValuePair<int, int>(mapping.ProductTagId, mapping.ProductId));
        }

        private async Task<IEnumerable<KeyValuePair<int, int>>> GetSpecificationAttributeMappingsAsync(int[] chunk)
        {
            var query = from option in specificationAttributeOptionRepository.Table
                where chunk.Contains(option.SpecificationAttributeId)
                select new
                {
                    option.SpecificationAttributeId,
                    option.Id
                };

            return (await query.ToListAsync()).Select(option => new KeyValuePair<int, int>(option.SpecificationAttributeId, option.Id));
        }

        #endregion
    }
}
