// Stand-in for Hammock.Authentication.OAuth (Hammock REST library): OAuth 1.0 credentials, signed
// with HMAC-SHA1 (RFC 5849) and sent in the Authorization header.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Hammock.Authentication.OAuth
{
    public enum OAuthType
    {
        RequestToken
    }

    public enum OAuthSignatureMethod
    {
        HmacSha1
    }

    public enum OAuthParameterHandling
    {
        HttpAuthorizationHeader
    }

    public class OAuthCredentials
    {
        public OAuthType Type { get; set; }

        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }

        public string Token { get; set; }

        public string TokenSecret { get; set; }

        public OAuthSignatureMethod SignatureMethod { get; set; }

        public OAuthParameterHandling ParameterHandling { get; set; }

        /// <summary>
        /// This stub ignores Type, SignatureMethod and ParameterHandling and always signs with
        /// HMAC-SHA1 into the Authorization header, while Hammock honours the chosen signature
        /// method, such as PLAINTEXT, and can send the OAuth parameters in the URL or the post body
        /// instead.
        /// </summary>
        internal string GetAuthorizationHeader(string method, Uri uri, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var oauth = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("oauth_consumer_key", ConsumerKey ?? ""),
                new KeyValuePair<string, string>("oauth_nonce", Guid.NewGuid().ToString("N")),
                new KeyValuePair<string, string>("oauth_signature_method", "HMAC-SHA1"),
                new KeyValuePair<string, string>("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString()),
                new KeyValuePair<string, string>("oauth_version", "1.0")
            };
            if (!string.IsNullOrEmpty(Token))
            {
                oauth.Add(new KeyValuePair<string, string>("oauth_token", Token));
            }
            string normalized = string.Join("&", parameters.Concat(oauth)
                .Select(p => OAuthTools.UrlEncode(p.Key) + "=" + OAuthTools.UrlEncode(p.Value))
                .OrderBy(p => p, StringComparer.Ordinal));
            string baseString = method.ToUpperInvariant() + "&" + OAuthTools.UrlEncode(uri.GetLeftPart(UriPartial.Path)) + "&" + OAuthTools.UrlEncode(normalized);
            string key = OAuthTools.UrlEncode(ConsumerSecret ?? "") + "&" + OAuthTools.UrlEncode(TokenSecret ?? "");
            string signature;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
            oauth.Add(new KeyValuePair<string, string>("oauth_signature", signature));
            return "OAuth " + string.Join(", ", oauth.Select(p => p.Key + "=\"" + OAuthTools.UrlEncode(p.Value) + "\""));
        }
    }

    internal static class OAuthTools
    {
        internal static string UrlEncode(string value)
        {
            var result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
            {
                if ((b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '-' || b == '.' || b == '_' || b == '~')
                {
                    result.Append((char)b);
                }
                else
                {
                    result.Append('%').Append(b.ToString("X2"));
                }
            }
            return result.ToString();
        }
    }
}
