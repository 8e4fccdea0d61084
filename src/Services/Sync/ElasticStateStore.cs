using Nop.Data;
using MelveVo.Plugin.Search.Elastic.Domain;
using LinqToDB;
using LinqToDB.Internal.Linq;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Globalization;

namespace MelveVo.Plugin.Search.Elastic.Services.Sync
{
    /// <summary>
    /// Stores and retrieves persistent synchronization state for the Elastic search plugin.
    /// This state store is used to persist values such as the last synchronization timestamps or
    /// the last processed identifiers. It provides basic asynchronous CRUD operations using the nopCommerce
    /// <see cref="IRepository{T}"/> abstraction.
    /// </summary>
    public class ElasticStateStore : IElasticStateStore
    {
        private readonly IRepository<ElasticState> _stateRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="ElasticStateStore"/> class.
        /// </summary>
        /// <param name="stateRepository">
        /// The repository used to persist Elastic synchronization state entities.
        /// </param>
        public ElasticStateStore(IRepository<ElasticState> stateRepository)
        {
            _stateRepository = stateRepository;
        }

        /// <summary>
        /// Gets a query over the state table that can be used for a set-based <c>linq2db</c> update.
        /// When the repository query exposes its data context, a fresh table query is taken from that context;
        /// otherwise the repository query is returned as is.
        /// </summary>
        private IQueryable<ElasticState> GetTrackedQuery()
        {
            var query = _stateRepository.Table;

            if (query is IExpressionQuery { DataContext: not null } expressionQuery)
            {
                // Take the table directly from the data context of the repository query.
                query = expressionQuery.DataContext.GetTable<ElasticState>();
            }

            return query;
        }

        /// <summary>
        /// Attempts to update the stored value and timestamp for an existing state entry using a single atomic
        /// update operation (no read-modify-write).
        /// </summary>
        /// <param name="key">The unique key of the state entry to update.</param>
        /// <param name="value">The new value to store.</param>
        /// <param name="nowUtc">
        /// The timestamp assigned to the state entry's <c>UpdatedOnUtc</c> when the update succeeds.
        /// </param>
        /// <returns>
        /// A task that returns the number of rows affected by the update (<c>0</c> if no entry exists for the key).
        /// </returns>
        private async Task<int> TryUpdateExistingAsync(string key, string value, DateTime nowUtc)
        {
            var query = GetTrackedQuery();
            return await query
                .Where(s => s.Key == key)
                .Set(s => s.Value, value)
                .Set(s => s.UpdatedOnUtc, nowUtc)
                .UpdateAsync();
        }

        /// <summary>
        /// Normalizes a <see cref="DateTime"/> to <c>UTC</c> while avoiding silent timezone conversions for unspecified kinds.
        /// </summary>
        /// <param name="value">The <c>UTC</c> value to normalize.</param>
        /// <returns>
        /// The input value with <see cref="DateTimeKind.Utc"/>. If <paramref name="value"/> is <see cref="DateTimeKind.Unspecified"/>, it is treated as <c>UTC</c>.
        /// If <paramref name="value"/> is <see cref="DateTimeKind.Local"/>, it is converted to <c>UTC</c>.
        /// </returns>
        private static DateTime NormalizeUtc(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => value,
                DateTimeKind.Local => value.ToUniversalTime(),
                _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            };
        }

        /// <summary>
        /// Gets the stored value for the specified state key.
        /// </summary>
        /// <param name="key">The unique primary key of the state entry to retrieve.</param>
        /// <returns>
        /// A task that resolves to the stored value for the key, or <c>null</c> when the key is not found.
        /// </returns>
        public virtual async Task<string> GetAsync(string key)
        {
            if (string.IsNullOrEmpty(key))
                return null;

            return (await _stateRepository.Table.FirstOrDefaultAsync(s => s.Key == key))?.Value;
        }

        /// <summary>
        /// Persists a state value for the specified key.
        /// </summary>
        /// <param name="key">The unique primary key of the state entry.</param>
        /// <param name="value">The value to persist for the key.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        /// <remarks>
        /// A stored value of <see cref="string.Empty"/> is a valid state marker and is never cleared
        /// by a read-modify-write path. To explicitly clear a state value, <see cref="RemoveAsync(string)"/>
        /// the entry instead.
        /// </remarks>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="key"/> is null or empty.</exception>
        public virtual async Task SetAsync(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) 
                throw new ArgumentNullException(nameof(key));

            var nowUtc = DateTime.UtcNow;

            if (await TryUpdateExistingAsync(key, value, nowUtc) > 0)
                return;

            try
            {
                await _stateRepository.InsertAsync(new ElasticState { Key = key, Value = value, UpdatedOnUtc = nowUtc }, false);
            }
            catch
            {
                if (await TryUpdateExistingAsync(key, value, nowUtc) == 0)
                    throw;
            }
        }

        /// <summary>
        /// Gets a date-time value associated with the specified state key.
        /// </summary>
        /// <param name="key">The unique primary key of the state entry.</param>
        /// <returns>
        /// A task that resolves to the parsed <see cref="DateTime"/> value, or <c>null</c> if the stored value is empty or cannot be parsed.
        /// </returns>
        public virtual async Task<DateTime?> GetDateAsync(string key)
        {
            var value = await GetAsync(key);
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
                return null;

            return NormalizeUtc(parsed);
        }

        /// <summary>
        /// Stores a date-time value for the specified state key.
        /// </summary>
        /// <param name="key">The unique primary key of the state entry.</param>
        /// <param name="valueUtc">The date-time value to store.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual async Task SetDateAsync(string key, DateTime valueUtc)
        {
            await SetAsync(key, NormalizeUtc(valueUtc).ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes the state entry for the specified key, if it exists.
        /// </summary>
        /// <param name="key">The unique primary key of the state entry to remove.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public virtual async Task RemoveAsync(string key)
        {
            if (string.IsNullOrEmpty(key))
                return;

            await _stateRepository.DeleteAsync(s => s.Key == key);
        }
    }
}
