/*
 * Builds the request envelope for one insurer and one service, signs it when certificate login is
 * chosen, posts it and turns the reply into a result. The input XML and files become base64 Soubor
 * elements inside Data. Data is signed through AceSigner, wrapped with its signature in Komunikace
 * and posted as a request= form field. The reply's Data attributes and Soubor elements fill
 * PzpKomunikaceResult, and its signature is checked against a certificate fetched from the
 * insurer. Errors go into KodChyby and signature problems into Varovani, so files are returned
 * even when the reply cannot be verified.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using Syvafen.PortalZP.Internal;

namespace Syvafen.PortalZP
{
  /// <summary>
  /// Sends a request for one of the known services to the gateway of one of the known insurers,
  /// signed by the native signer (CERT) or with an SMS login and code, and reads the signed reply.
  /// Failures come back in the result, never as an exception.
  /// </summary>
  public class PzpKomunikace
  {
    public SWInfoRec SWInfo;
    /// <summary>
    /// When not empty (e.g. http://127.0.0.1:8080/), replaces the scheme, host and port of the
    /// insurer's gateway and certificate addresses; their paths stay.
    /// </summary>
    public String AdresaPortalu;

    public PzpKomunikace(SWInfoRec swInfo)
    {
      SWInfo = swInfo;
      AdresaPortalu = @"";
    }

    /// <summary>
    /// The steps run in a fixed order: code checks, then reading the files, then signing, sending
    /// and verifying. The first failure returns with KodChyby set, and the finally block logs only
    /// when a reply body was received.
    /// </summary>
    public async Task<PzpKomunikaceResult> OdeslatPozadavek(String zp, String sluzba, PzpAuthRec auth, String xmlPozadavek, String[] soubory)
    {
      PzpKomunikaceResult res = new PzpKomunikaceResult { KodChyby = @"", Odpoved = new PzpKomunikaceOdpoved[0], Varovani = @"", DebugInterniVarovani = @"", PodpisCertSN = @"", PodpisCertIDN = @"" };
      int httpKod = 0;
      try
      {
        // A null zp makes ContainsKey throw, and the general catch turns that into KodChyby
        // holding the exception message.
        if (!PzpKomUtils.JePlatnaZP(zp)) { res.KodChyby = @"Neznámá zdravotní pojišťovna: " + zp; return res; }
        if (!PzpKomUtils.JePlatnaSluzba(sluzba)) { res.KodChyby = @"Neznámá služba: " + sluzba; return res; }
        ZPMetaData zpData = PzpKomUtils.VratPlatnouZP(zp);
        ServiceMetaData sluzbaData = PzpKomUtils.VratPlatnouSluzbu(sluzba);
        Encoding kodovani = Encoding.GetEncoding(sluzbaData.CodePage);

        List<PzpInputData> vstupy = new List<PzpInputData>();
        // The request XML always travels as ISO-8859-2 with its own declaration, whatever the
        // service code page is.
        if (!String.IsNullOrEmpty(xmlPozadavek))
        { vstupy.Add(new PzpInputData { NazevSouboru = @"request.xml", B64Obsah = PzpKomUtils.CreateB64Iso88592Xml(xmlPozadavek) }); }
        // A null array counts as no files. Only the file name is kept, so two paths ending in the
        // same name give two Soubor elements with the same Jmeno. Any unreadable file stops the
        // call before anything is sent.
        foreach (String soubor in soubory ?? new String[0])
        {
          try
          { vstupy.Add(new PzpInputData { NazevSouboru = Path.GetFileName(soubor), B64Obsah = Convert.ToBase64String(File.ReadAllBytes(soubor)) }); }
          catch (Exception ex)
          { res.KodChyby = @"Soubor " + soubor + @" nelze načíst: " + ex.Message; return res; }
        }

        // Every attribute value passes through Atribut, which escapes markup characters and turns
        // null into an empty string.
        StringBuilder data = new StringBuilder(@"<Data Typ=""POZADAVEK"" Ucel=""" + Atribut(sluzba) + @""">");
        if (auth.AuthTyp == PzpAuthTyp.SMS)
        { data.Append(@"<Prihlaseni Typ=""SMS"" Login=""" + Atribut(auth.SmsLogin) + @""" Kod=""" + Atribut(auth.SmsKod) + @"""/>"); }
        else
        { data.Append(@"<Prihlaseni Typ=""CERT""/>"); }
        data.Append(@"<SW Nazev=""" + Atribut(SWInfo.Nazev) + @""" Verze=""" + Atribut(SWInfo.Verze) + @""" Vyrobce=""" + Atribut(SWInfo.Vyrobce) + @""" Helpline=""" + Atribut(SWInfo.Helpline) + @"""/>");
        foreach (PzpInputData vstup in vstupy)
        { data.Append(@"<Soubor Jmeno=""" + Atribut(vstup.NazevSouboru) + @""" Format=""BASE64"">" + vstup.B64Obsah + @"</Soubor>"); }
        data.Append(@"</Data>");

        String podpis = @"";
        if (auth.AuthTyp == PzpAuthTyp.CERT)
        {
          String podpisB64;
          // The || stops at the first nonzero status: the code page is set before each signing,
          // and SignDetachedW is skipped if setting it fails. The signed text is exactly the Data
          // string later placed in the envelope.
          if (AceSigner.SetCfgCodePageNumberW((Int16)kodovani.CodePage) != 0 || AceSigner.SignDetachedW(data.ToString(), out podpisB64, AceSigner.sgAddCertSignature) != 0)
          { res.KodChyby = @"Chyba podpisu: " + ChybaPodepisovace(); return res; }
          podpis = @"<Podpis>-----BEGIN PKCS7-----" + "\r\n" + PzpKomUtils.GetBase64Lines(PzpKomUtils.ClearZero(podpisB64)) + "\r\n" + @"-----END PKCS7-----</Podpis>";
        }

        // The declaration names the service code page, although this string is then sent as UTF-8
        // and percent-encoded.
        String xml = @"<?xml version=""1.0"" encoding=""" + sluzbaData.CodePage + @"""?><Komunikace>" + data + podpis + @"</Komunikace>";
        SSLKomunikace kom = new SSLKomunikace { UserAgent = SWInfo.Nazev };
        // The debug copy holds the envelope as UTF-8 bytes, not the URL-encoded body that is
        // actually posted.
        res.DebugXmlVyzva = new PzpKomunikaceRawData { Data = Encoding.UTF8.GetBytes(xml), Kodovani = Encoding.UTF8 };
        PzpKomUtils.Loguj(@"Požadavek " + zp + @" " + sluzba + @": " + xml);
        SSLResponse odpoved = await kom.ProvedPostPozadavek(UpravAdresu(zpData.GateURL), @"request=" + PzpKomUtils.MyURIEncodeString(xml));
        res.DebugXmlOdpoved = new PzpKomunikaceRawData { Data = odpoved.httpResponse, Kodovani = odpoved.httpEncoding };
        httpKod = odpoved.httpCode;
        // ProvedPostPozadavek sets httpEncoding on every path, so a transport failure decodes to
        // the exception text and ends up as "HTTP 0: ..." or "HTTP -9: ...".
        String odpovedXml = odpoved.httpEncoding.GetString(odpoved.httpResponse);
        if (odpoved.httpCode != 200) { res.KodChyby = @"HTTP " + odpoved.httpCode + @": " + odpovedXml; return res; }

        XmlDocument doc = new XmlDocument();
        // A non-XML reply throws XmlException here. A reply without a Data child leaves
        // dataOdpovedi null, and the exception message from the next line becomes KodChyby.
        doc.LoadXml(odpovedXml);
        XmlElement dataOdpovedi = doc.DocumentElement["Data"];
        // A missing or non-numeric PZP_IdPodani leaves IdPodani at 0. GetAttribute returns "" for
        // an absent attribute, so an empty KodChyby means the portal reported no error.
        Int32.TryParse(dataOdpovedi.GetAttribute("PZP_IdPodani"), out res.IdPodani);
        res.KodChyby = dataOdpovedi.GetAttribute("PZP_Chyba");
        List<PzpKomunikaceOdpoved> odpovedi = new List<PzpKomunikaceOdpoved>();
        // GetElementsByTagName also finds Soubor elements nested deeper, not only direct children
        // of Data.
        foreach (XmlElement soubor in dataOdpovedi.GetElementsByTagName("Soubor"))
        {
          // The format comes from the extension, ignoring case: "Vysledek.HTML" gives HTML,
          // "a.xml" gives XML and anything else gives TEXT. The bytes are tagged with the service
          // code page, not the HTTP charset.
          String pripona = Path.GetExtension(soubor.GetAttribute("Jmeno")).ToLowerInvariant();
          odpovedi.Add(new PzpKomunikaceOdpoved
          {
            NazevDat = soubor.GetAttribute("Jmeno"),
            DataOdpovedi = new PzpKomunikaceRawData { Data = Convert.FromBase64String(soubor.InnerText), Kodovani = kodovani },
            FormatOdpovedi = pripona == @".xml" ? PzpKomunikaceFormatOdpovedi.XML : (pripona == @".htm" || pripona == @".html") ? PzpKomunikaceFormatOdpovedi.HTML : PzpKomunikaceFormatOdpovedi.TEXT
          });
        }
        res.Odpoved = odpovedi.ToArray();

        XmlElement podpisOdpovedi = doc.DocumentElement["Podpis"];
        if (podpisOdpovedi == null) { res.Varovani = @"Odpověď portálu není podepsána"; return res; }
        // Removes every -----...----- marker and all whitespace, leaving the bare signature:
        // "-----BEGIN PKCS7-----\r\nAB\r\nCD\r\n-----END PKCS7-----" becomes "ABCD".
        String podpisPortalu = Regex.Replace(podpisOdpovedi.InnerText, @"-----[^-]*-----|\s", @"");
        // Verification runs on the raw reply text from the first "<Data" through the end of the
        // last "</Data>", whose 7 characters are added. The parsed DOM is not used because
        // reserializing it could change the signed bytes.
        int zacatek = odpovedXml.IndexOf(@"<Data", StringComparison.Ordinal);
        String dataText = odpovedXml.Substring(zacatek, odpovedXml.LastIndexOf(@"</Data>", StringComparison.Ordinal) + 7 - zacatek);
        // The portal certificate is downloaded on every call. If the download fails, the result
        // only gets a warning, with the HTTP code in DebugInterniVarovani.
        SSLResponse certifikat = await kom.ProvedGetPozadavek(UpravAdresu(zpData.CertUrl));
        if (certifikat.httpCode != 200)
        {
          res.Varovani = NeovereniPodpisu;
          res.DebugInterniVarovani = @"Certifikát portálu: HTTP " + certifikat.httpCode;
        }
        else if (AceSigner.SetCertStorePemW(certifikat.httpEncoding.GetString(certifikat.httpResponse)) != 0
          || AceSigner.SetCfgCodePageNumberW((Int16)odpoved.httpEncoding.CodePage) != 0
          || AceSigner.VerifyDetachedW(podpisPortalu, dataText) != 0)
        {
          res.Varovani = NeovereniPodpisu;
          res.DebugInterniVarovani = ChybaPodepisovace();
        }
        else
        {
          String sn, idn;
          AceSigner.GetSignedMessageSenderSignatureCertSNW(podpisPortalu, 0, out sn);
          AceSigner.GetSignedMessageSenderSignatureCertIssuerStrX500W(podpisPortalu, 0, out idn);
          // The serial is normalized with ModifySN, so "00 0a 1f" becomes "A1F", while the issuer
          // string only loses a trailing NUL.
          res.PodpisCertSN = PzpKomUtils.ModifySN(PzpKomUtils.ClearZero(sn));
          res.PodpisCertIDN = PzpKomUtils.ClearZero(idn);
        }
      }
      catch (XmlException ex)
      {
        res.KodChyby = @"Odpověď portálu není XML: " + ex.Message;
      }
      catch (Exception ex)
      {
        res.KodChyby = ex.Message;
      }
      finally
      {
        // DebugXmlOdpoved keeps its default null Data until the POST returns. Returns and
        // exceptions before sending therefore log no reply line, while any returned reply, even an
        // HTTP error, is logged.
        if (res.DebugXmlOdpoved.Data != null)
        { PzpKomUtils.Loguj(@"Odpověď HTTP " + httpKod + @", IdPodani " + res.IdPodani + @", KodChyby " + res.KodChyby + @", Varovani " + res.Varovani + @" " + res.DebugInterniVarovani); }
      }
      return res;
    }

    private const String NeovereniPodpisu = @"Podpis odpovědi portálu nelze ověřit";

    private static String Atribut(String hodnota)
    {
      return PzpKomUtils.HtmlSpecialChars(hodnota ?? @"");
    }

    private static String ChybaPodepisovace()
    {
      String text;
      AceSigner.GetLastErrorStrW(out text);
      return PzpKomUtils.ClearZero(text ?? @"");
    }

    /// <summary>
    /// Keeps only the path and query of url and resolves them against AdresaPortalu. That path
    /// starts with "/", so any path inside AdresaPortalu is dropped and the result is always at its
    /// root. An invalid address throws, and the message becomes KodChyby.
    /// </summary>
    private String UpravAdresu(String url)
    {
      if (String.IsNullOrEmpty(AdresaPortalu)) { return url; }
      return new Uri(new Uri(AdresaPortalu), new Uri(url).PathAndQuery).ToString();
    }
  }

  /// <summary>
  /// An empty KodChyby means success. Varovani reports an unsigned or unverifiable reply, and
  /// PodpisCertSN and PodpisCertIDN are filled only after a successful verification.
  /// </summary>
  public struct PzpKomunikaceResult
  {
    public Int32 IdPodani;
    public String KodChyby;
    public PzpKomunikaceOdpoved[] Odpoved;
    public String Varovani;
    public String DebugInterniVarovani;
    public PzpKomunikaceRawData DebugXmlVyzva;
    public PzpKomunikaceRawData DebugXmlOdpoved;
    public String PodpisCertSN;
    public String PodpisCertIDN;
  }

  public struct PzpKomunikaceOdpoved
  {
    public String NazevDat;
    public PzpKomunikaceRawData DataOdpovedi;
    public PzpKomunikaceFormatOdpovedi FormatOdpovedi;
  }

  public struct PzpKomunikaceRawData
  {
    public Byte[] Data;
    public System.Text.Encoding Kodovani;
  }

  public enum PzpKomunikaceFormatOdpovedi
  {
    TEXT,
    XML,
    HTML
  }

}
