/*
 * Declares the contract for sending a DraroTec request with a hosting configuration and getting
 * its response asynchronously.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace CytaTro.Server.DraroTec {
    public interface IDraroTecClient
    {
	     /// <summary>
	     /// The cancellation token defaults to none, so callers may leave it out.
	     /// </summary>
	     Task<DraroTecResponse> SendAsync(DraroTecRequest request, DraroTecHostingConfig config, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }
}
