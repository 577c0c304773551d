/*
 * Forwards an HTTP request to the URL passed as the whole query string, but only if that URL's
 * host and port are listed in the comma-separated proxyHosts setting. It adds a bearer token from
 * proxyToken, copies method and body, and streams the reply back. The system web proxy is looked
 * up once and held in a static field shared by all handler instances.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Configuration;

namespace totem.office365.addin.vstoWeb
{
    public class Proxy : IHttpHandler 
    {
        private static IWebProxy sysProxy;
        public bool IsReusable { get { return false; } }

        public void ProcessRequest(HttpContext context)
        {
            var outResponse = context.Response;

            string url = null;
            try {
                // The entire query string is the target URL; a relative or malformed one makes the
                // Uri constructor throw.
                url = Uri.UnescapeDataString(context.Request.QueryString.ToString());
                var uri = new Uri(url);
                // Authority includes a non-default port, e.g. "host:8443", so list entries must
                // match that form exactly; a missing setting splits to one empty entry and every
                // target gets 403.
                if (Array.IndexOf((WebConfigurationManager.AppSettings["proxyHosts"] ?? "").Split(','), uri.Authority) < 0)
                {
                    outResponse.StatusCode = 403;
                    return;
                }

                if (sysProxy == null)
                {
                    // just leave this on - going out there should be limited and fast
                    sysProxy = WebRequest.GetSystemWebProxy();
                }

                var request = (HttpWebRequest) WebRequest.Create(uri);
                request.Method = context.Request.HttpMethod;
                request.ContentLength = context.Request.InputStream.Length;
                request.Headers.Add("Authorization", "Bearer " + WebConfigurationManager.AppSettings["proxyToken"]);

                request.Proxy = sysProxy;
                if (request.Proxy != null)
                {
                    // Lets a system proxy that demands authentication receive the process's
                    // default credentials.
                    request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }

                // Referer, content type and body are sent only when the incoming request has a
                // body.
                if (context.Request.InputStream.Length > 0)
                {
                    if (context.Request.UrlReferrer != null)
                        request.Referer = context.Request.UrlReferrer.ToString();
                    request.ContentType = context.Request.ContentType;
                    using (var requestStream = request.GetRequestStream())
                    {
                        context.Request.InputStream.CopyTo(requestStream);
                    }
                }

                var response = request.GetResponse();
                if (response != null)
                {
                    outResponse.ContentType = response.ContentType;
                    using (var responseStream = response.GetResponseStream()) {
                        if (responseStream != null)
                        {
                            // Only non-text responses get a no-cache header; both branches copy
                            // the body unchanged.
                            if (response.ContentType.Contains("text"))
                            {
                                responseStream.CopyTo(outResponse.OutputStream);
                            }
                            else
                            {
                                outResponse.CacheControl = "no-cache";
                                responseStream.CopyTo(outResponse.OutputStream);
                            }
                        }
                        response.Close();
                    }
                }
                // Ends the ASP.NET pipeline once the response is written.
                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch( Exception )
            {
                // An error status from the target surfaces here as a WebException from GetResponse
                // and is rethrown with its stack trace intact.
                throw;
            }
        }
        
    }
}
