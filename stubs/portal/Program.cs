// Stand-in for a health insurer's Portál ZP gateway, which this machine can't reach. On 127.0.0.1
// it serves what PzpCSharpDll calls: GET /portal_sign.pem (its own certificate, made at start) and
// POST /kom_brana.phtml (checks the CERT signature or the SMS code, answers PZP_IdPodani with
// protokol.txt or PZP_Chyba, and signs the Data of its reply). Its standard output stands in for
// the SMS gateway. Start: dotnet run --project stubs/portal -- PORT
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
Encoding iso = Encoding.GetEncoding("ISO-8859-2");
using RSA klic = RSA.Create(2048);
X509Certificate2 certifikat = new CertificateRequest("CN=Brana ZP, O=Zdravotni pojistovna, C=CZ", klic, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
  .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
var smsKody = new Dictionary<string, string>();
int posledniId = 0;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Brána ZP naslouchá na http://127.0.0.1:{args[0]}/");
while (true)
{
  HttpListenerContext ctx = listener.GetContext();
  string cesta = ctx.Request.Url.AbsolutePath;
  if (ctx.Request.HttpMethod == "GET" && cesta == "/portal_sign.pem")
  {
    Odpovez(ctx, 200, "application/x-pem-file", Encoding.ASCII.GetBytes(certifikat.ExportCertificatePem()));
    continue;
  }
  if (ctx.Request.HttpMethod != "POST" || cesta != "/kom_brana.phtml")
  {
    Odpovez(ctx, 404, "text/plain", []);
    continue;
  }
  try
  {
    // No request field, or a request that isn't XML, ends in the catch below with HTTP 400.
    string telo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
    string pozadavek = telo.Split('&').Where(p => p.StartsWith("request=")).Select(p => WebUtility.UrlDecode(p[8..])).FirstOrDefault();
    XmlDocument xml = new XmlDocument();
    xml.LoadXml(pozadavek);
    Encoding kodovani = Encoding.GetEncoding(Regex.Match(pozadavek, "encoding=\"([^\"]+)\"").Groups[1].Value);
    XmlElement data = xml.DocumentElement["Data"];
    XmlElement prihlaseni = data["Prihlaseni"];
    string ucel = data.GetAttribute("Ucel"), typ = prihlaseni?.GetAttribute("Typ"), login = prihlaseni?.GetAttribute("Login");
    string dataText = pozadavek[pozadavek.IndexOf("<Data")..(pozadavek.LastIndexOf("</Data>") + 7)];
    string chyba = null;
    if (typ == "SMS")
    {
      if (ucel == "AUTORIZACE")
      {
        smsKody[login] = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
        Console.WriteLine($"SMS {login}: {smsKody[login]}");
      }
      else if (!smsKody.TryGetValue(login, out string kod) || kod != prihlaseni.GetAttribute("Kod"))
      {
        chyba = "Neplatný SMS kód";
      }
    }
    else if (!PodpisPlati(xml.DocumentElement["Podpis"]?.InnerText, kodovani.GetBytes(dataText)))
    {
      chyba = "Neplatný podpis";
    }
    string odpData = $"<Data Typ=\"ODPOVED\" Ucel=\"{SecurityElement.Escape(ucel)}\" ";
    if (chyba == null)
    {
      var protokol = new StringBuilder($"Účel: {ucel}\r\nPřihlášení: {typ}\r\n");
      foreach (XmlElement soubor in data.GetElementsByTagName("Soubor"))
      {
        protokol.Append($"Soubor {soubor.GetAttribute("Jmeno")}: {Convert.FromBase64String(soubor.InnerText).Length} B\r\n");
      }
      odpData += $"PZP_IdPodani=\"{++posledniId}\"><Soubor Jmeno=\"protokol.txt\" Format=\"BASE64\">{Convert.ToBase64String(kodovani.GetBytes(protokol.ToString()))}</Soubor></Data>";
    }
    else
    {
      odpData += $"PZP_Chyba=\"{chyba}\"></Data>";
    }
    var podpis = new SignedCms(new ContentInfo(iso.GetBytes(odpData)), detached: true);
    podpis.ComputeSignature(new CmsSigner(certifikat));
    string odpoved = $"<?xml version=\"1.0\" encoding=\"ISO-8859-2\"?><Komunikace>{odpData}<Podpis>{PemEncoding.WriteString("PKCS7", podpis.Encode())}</Podpis></Komunikace>";
    Odpovez(ctx, 200, "text/xml; charset=ISO-8859-2", iso.GetBytes(odpoved));
  }
  catch (Exception ex)
  {
    Odpovez(ctx, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(ex.Message));
  }
}

static bool PodpisPlati(string pem, byte[] data)
{
  try
  {
    var cms = new SignedCms(new ContentInfo(data), detached: true);
    cms.Decode(Convert.FromBase64String(Regex.Replace(pem, "-----[^-]*-----|\\s", "")));
    cms.CheckSignature(verifySignatureOnly: true);
    return true;
  }
  catch (Exception)
  {
    return false;
  }
}

static void Odpovez(HttpListenerContext ctx, int kod, string typ, byte[] telo)
{
  ctx.Response.StatusCode = kod;
  ctx.Response.ContentType = typ;
  ctx.Response.OutputStream.Write(telo);
  ctx.Response.Close();
}
