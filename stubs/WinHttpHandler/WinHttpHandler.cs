// Stand-in for System.Net.Http.WinHttpHandler (NuGet System.Net.Http.WinHttpHandler), which needs
// Windows' WinHTTP. Built in place of the package off Windows: requests go to the framework's
// HttpClientHandler over HTTP/1.1. Only what FenneMex.Internet.Http2CustomHandler uses.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public class WinHttpHandler : DelegatingHandler
    {
        public WinHttpHandler() : base(new HttpClientHandler())
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = HttpVersion.Version11;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
