/*
 * Sets each request's version to 2.0 in SendAsync and then hands the request to the base
 * WinHttpHandler to send.
 */
using System;
using System.Net.Http;

namespace FenneMex.Internet {
	public class Http2CustomHandler : WinHttpHandler {
		static readonly Version Version_2_0 = new Version("2.0");
		protected override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken) {
			request.Version = Version_2_0;
			return base.SendAsync(request, cancellationToken);
		}
	}
}
