namespace Obrevik.DataServer.Core.DataStorages
{
    public class DataStorageOptions
    {
        public int DataRefreshTime { get; set; }

        public int? CommandTimeout { get; set; }

        /// <summary>
        /// Default retry count is 3.
        /// </summary>
        public int RetryAttempts { get; set; } = 3;

        /// <summary>
        /// This is a new mode of working with a data-server, which maintains an additional cache with outdated data, in which the
        /// data server instead of refreshing the data with a simple fetch-subset-return-set option, adds old data to this additional cache,
        /// and also trying to fetch a new data-set for a given index. After successful update, new data-subset will be located in the cache,
        /// and the data server will remove the data from additional cache.
        /// Be aware, that using this property may significantly increase the use of memory. 
        /// </summary>
        public bool KeepDataOnRefresh { get; set; } = true;

        /// <summary>
        /// Gets or sets cache size limit for memory cache
        /// </summary>
        public int CacheSizeLimit { get; set; } = 100;
    }
}
