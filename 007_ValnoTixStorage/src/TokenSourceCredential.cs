using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;

namespace ValnoTix.Storage
{
    /// <summary>
    /// A <see cref="TokenCredential"/> over an <see cref="IStorageTokenSource"/>. The requested scopes
    /// are not passed on: the source always produces a storage token.
    /// </summary>
    public sealed class TokenSourceCredential : TokenCredential
    {
        private readonly IStorageTokenSource _source;

        public TokenSourceCredential(IStorageTokenSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            // Run on the thread pool so a source that resumes on a UI context cannot deadlock the wait.
            return Task.Run(() => _source.GetStorageTokenAsync(cancellationToken), cancellationToken).GetAwaiter().GetResult();
        }

        public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext, CancellationToken cancellationToken)
        {
            return new ValueTask<AccessToken>(_source.GetStorageTokenAsync(cancellationToken));
        }
    }
}
