/*
 * Contract for a full-text document store: find keys of documents whose content matches a text,
 * remove documents by key, add or update one or many documents, and list each stored key with its
 * fingerprint and category, all asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FTS.Core
{
    public interface IFtsDbConnection : IDisposable
    {
        Task<IEnumerable<string>> GetKeysByContentAsync(string content, CancellationToken token = default);
        /// <summary>Delete FTS data from database</summary>
        /// <param name="key">File key (uuid)</param>
        Task RemoveByKeyAsync(string key, CancellationToken token = default);
        Task AddOrUpdateAsync(IFtsDocument source, CancellationToken token = default);
        Task AddOrUpdateAsync(IEnumerable<IFtsDocument> source, CancellationToken token = default);
        Task<IEnumerable<IFtsDocumentFingerprint>> GetAllFingerprintsAsync(CancellationToken token = default);
    }
}
