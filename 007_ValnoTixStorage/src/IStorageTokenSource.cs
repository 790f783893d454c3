using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace ValnoTix.Storage
{
    /// <summary>
    /// Supplies access tokens for Azure Storage (scope https://storage.azure.com/.default), e.g. from
    /// the host's signed-in session. <see cref="TokenSourceCredential"/> hands it to the storage clients.
    /// </summary>
    public interface IStorageTokenSource
    {
        Task<AccessToken> GetStorageTokenAsync(CancellationToken cancellationToken);
    }
}
