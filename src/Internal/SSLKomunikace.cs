/*
 * Performs single HTTPS GET and POST calls and returns the status, body bytes and text encoding in
 * an SSLResponse instead of throwing. Each call creates and disposes its own HttpClient, using the
 * instance's Timeout and optional user agent. The constructor changes ServicePointManager settings
 * that the whole process shares: TLS 1.2 becomes the protocol, and a certificate callback is added
 * that also accepts loopback hosts whose certificate failed validation.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Syvafen.PortalZP.Internal
{
  internal class SSLKomunikace
  {
    /// <summary>
    /// https://support.microsoft.com/en-us/help/2960358/support-for-tls-system-default-versions-included-in-the--net-framewor
    /// </summary>
    public TimeSpan Timeout;
    public String UserAgent;
    /// <summary>
    /// Timeout defaults to one minute and UserAgent to empty; both are public fields, so callers
    /// such as PzpKomunikace set them after construction.
    /// </summary>
    public SSLKomunikace()
    {
      ServicePointManager.ServerCertificateValidationCallback += SelfSignedForLocalhost;
      // This assignment replaces the previous value instead of OR-ing into it, so TLS 1.2 is left
      // as the only enabled protocol for the process.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      Timeout = new System.TimeSpan(0, 1, 0);
      UserAgent = @"";
    }

    /// <summary>
    /// Accepts any certificate that passed validation. A failing certificate is accepted only when
    /// the sender is an HttpWebRequest whose address is a loopback host, and is rejected in every
    /// other case.
    /// </summary>
    private static bool SelfSignedForLocalhost(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
      if (sslPolicyErrors == SslPolicyErrors.None) { return true; }
      if (!(sender is HttpWebRequest)) { return false; }
      Uri checkUri = (sender as HttpWebRequest).RequestUri;
      if (checkUri != null && checkUri.IsLoopback) { return true; }
      return false;
    }

    public async Task<SSLResponse> ProvedGetPozadavek(String url)
    {
      // HttpStatusCode nemůže být 0 nebo záporné číslo. Pokud tedy http request nevrátí ani HttpStatusCode ani Exception, tak doopravdy netuším, CO se stalo
      SSLResponse res = new SSLResponse { httpCode = 0, httpResponse = new byte[0], httpEncoding = null };
      try
      {
        using (var client = new HttpClient())
        {
          client.Timeout = this.Timeout;
          // An empty UserAgent sends no header. Otherwise a name such as Tool is sent as
          // "Mozilla/5.0 (compatible; Tool/1.0)", always with the fixed /1.0 suffix.
          if (UserAgent != "")
          { client.DefaultRequestHeaders.UserAgent.ParseAdd(@"Mozilla/5.0 (compatible; " + this.UserAgent + @"/1.0)"); }
          HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
          using (var resp = await client.SendAsync(request))
          {
            res.httpCode = (int)resp.StatusCode;
            res.httpResponse = await resp.Content.ReadAsByteArrayAsync();
            // Uses the charset from Content-Type, or UTF-8 when there is none. An unknown charset
            // name throws and lands in the general catch, so a reply that had a status still comes
            // back as code 0.
            res.httpEncoding = Encoding.GetEncoding(resp.Content.Headers.ContentType?.CharSet ?? "utf-8");
          }
        }
      }
      catch (TaskCanceledException exTimeOut)
      {
        res.httpCode = -9;
        res.httpResponse = Encoding.UTF8.GetBytes(exTimeOut.Message);
        res.httpEncoding = Encoding.UTF8;
      }
      catch (Exception ex)
      {
        res.httpCode = 0;
        res.httpResponse = Encoding.UTF8.GetBytes(ex.Message);
        res.httpEncoding = Encoding.UTF8;
      }
      return res;
    }

    /// <summary>
    /// Follows the same flow as ProvedGetPozadavek. postData is sent as UTF-8 with the given media
    /// type, which defaults to form-urlencoded to suit the request= body built by PzpKomunikace.
    /// </summary>
    public async Task<SSLResponse> ProvedPostPozadavek(string url, string postData, string mediaType = "application/x-www-form-urlencoded")
    {
      // HttpStatusCode nemůže být 0 nebo záporné číslo. Pokud tedy http request nevrátí ani HttpStatusCode ani Exception, tak doopravdy netuším, CO se stalo
      SSLResponse res = new SSLResponse { httpCode = 0, httpResponse = new byte[0], httpEncoding = null };
      try
      {
        using (var client = new HttpClient())
        {
          client.Timeout = this.Timeout;
          if (UserAgent != "")
          { client.DefaultRequestHeaders.UserAgent.ParseAdd(@"Mozilla/5.0 (compatible; " + this.UserAgent + @"/1.0)"); }
          HttpContent cont = new StringContent(postData, Encoding.UTF8, mediaType);
          using (var resp = await client.PostAsync(url, cont))
          {
            res.httpCode = (int)resp.StatusCode;
            res.httpResponse = await resp.Content.ReadAsByteArrayAsync();
            res.httpEncoding = Encoding.GetEncoding(resp.Content.Headers.ContentType?.CharSet ?? "utf-8");
          }
        }
      }
      catch (TaskCanceledException exTimeOut)
      {
        res.httpCode = -9;
        res.httpResponse = Encoding.UTF8.GetBytes(exTimeOut.Message);
        res.httpEncoding = Encoding.UTF8;
      }
      catch (Exception ex)
      {
        res.httpCode = 0;
        res.httpResponse = Encoding.UTF8.GetBytes(ex.Message);
        res.httpEncoding = Encoding.UTF8;
      }
      return res;
    }
  }
}
