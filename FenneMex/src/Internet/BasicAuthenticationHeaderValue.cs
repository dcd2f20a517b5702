/*
 * Builds an HTTP Basic authorization header whose parameter is the Base64 of the UTF-8 bytes of
 * "username:password".
 */
using System;
using System.Net.Http.Headers;
using System.Text;

namespace FenneMex.Internet {
	public class BasicAuthenticationHeaderValue : AuthenticationHeaderValue {
		public BasicAuthenticationHeaderValue(String username, String password) : base("Basic", Convert.ToBase64String(new UTF8Encoding().GetBytes(FormattableString.Invariant($"{username}:{password}")))) { }
	} //class
}
