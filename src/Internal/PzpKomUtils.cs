/*
 * Holds the lookup tables and text helpers used to build and read portal messages. The two tables
 * map a code to insurer or service metadata. Each check or lookup builds a fresh dictionary, so
 * callers check first and fetch afterwards, as PzpKomunikace does. The other helpers turn text
 * into the forms the messages need: escaped attributes, base64 in 76-character lines,
 * percent-encoding in chunks and ISO-8859-2 bytes. There is also a zip packer that goes through a
 * temporary file, and a logger that writes only when its folder already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace Syvafen.PortalZP.Internal
{
  internal static class PzpKomUtils
  {
    /// <summary>
    /// Keys use the default case-sensitive comparer, so a code that differs only in case is not
    /// found. A null key makes ContainsKey throw ArgumentNullException.
    /// </summary>
    internal static Dictionary<string, ZPMetaData> VratZnameZP()
    {
      return new Dictionary<string, ZPMetaData>()
      {
        { "CPZP",      new ZPMetaData() { Name = "ČPZP", GateURL = "https://portal.cpzp.cz/kom_brana.phtml", CertUrl = "https://portal.cpzp.cz/portal_sign.pem" } },
        { "OZP",       new ZPMetaData() { Name = "OZP", GateURL = "https://portal.ozp.cz/kom_brana.phtml", CertUrl = "https://portal.ozp.cz/portal_sign.pem" } },
        { "RBP",       new ZPMetaData() { Name = "RBP", GateURL = "https://portal.rbp-zp.cz/kom_brana.phtml", CertUrl = "https://portal.rbp-zp.cz/portal_sign.pem" } },
        { "ZPS",       new ZPMetaData() { Name = "ZPŠ", GateURL = "https://portal.zpskoda.cz/kom_brana.phtml", CertUrl = "https://portal.zpskoda.cz/portal_sign.pem" } },
        { "VOZP",      new ZPMetaData() { Name = "VoZP ČR", GateURL = "https://portal.vozp.cz/kom_brana.phtml", CertUrl = "https://portal.vozp.cz/portal_sign.pem" } },
        { "PZP",       new ZPMetaData() { Name = "PZP", GateURL = "https://b2b.portalzp.cz/kom_brana.phtml", CertUrl = "https://b2b.portalzp.cz/portal_sign.pem" } },
        { "PILOT",     new ZPMetaData() { Name = "PILOT", GateURL = "https://pilot-pzp.example/kom_brana.phtml", CertUrl = "https://pilot-pzp.example/portal_sign.pem" } },
        { "PILOT-PZP", new ZPMetaData() { Name = "PILOT PZP", GateURL = "https://pilot-brn-pzp.example/kom_brana.phtml", CertUrl = "https://pilot-brn-pzp.example/portal_sign.pem" } }
      };
    }

    internal static bool JePlatnaZP(string zp)
    {
      return VratZnameZP().ContainsKey(zp);
    }

    /// <summary>
    /// The indexer throws KeyNotFoundException for an unknown code, so call JePlatnaZP first.
    /// </summary>
    internal static ZPMetaData VratPlatnouZP(string zp)
    {
      return VratZnameZP()[zp];
    }

    /// <summary>
    /// CodePage is an encoding name given to Encoding.GetEncoding. PzpKomunikace uses it for the
    /// envelope's XML declaration, for the code page handed to the signer and for the encoding
    /// attached to reply files.
    /// </summary>
    internal static Dictionary<string, ServiceMetaData> VratZnameSluzby()
    {
      return new Dictionary<string, ServiceMetaData>()
      {
        { "VYU",           new ServiceMetaData() { CodePage = "cp852",       Name = "vyúčtování zdravotní péče" } },
        { "HOZ",           new ServiceMetaData() { CodePage = "cp852",       Name = "hromadné oznámení zaměstnavatele" } },
        { "PPPZ",          new ServiceMetaData() { CodePage = "cp852",       Name = "přehled plateb pojistného zaměstnavatele" } },
        { "VERPOJ",        new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "ověření pojištěnce" } },
        { "VERZZ",         new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "ověření zdravotnického zařízení" } },
        { "ORL",           new ServiceMetaData() { CodePage = "cp852",       Name = "odeslání registračních lístků" } },
        { "PRESMER",       new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "přesměrování" } },
        { "SCHRANKA",      new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "schránky" } },
        { "EXE_PO",        new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "dotaz exekutora na právnickou osobu" } },
        { "EXE_FO",        new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "dotaz exekutora na fyzickou osobu" } },
        { "AUTORIZACE",    new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "žádost o autorizaci SMS uživatele" } },
        { "P2_IMPORT",     new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "prvotní import N Příloh 2" } },
        { "NOVY_CERT",     new ServiceMetaData() { CodePage = "ISO-8859-2",  Name = "zavedení nového certifikátu" } },
        { "SCHRANKA_PODANI", new ServiceMetaData() { CodePage = "ISO-8859-2", Name = "formulář schránky" } },
        { "BZD", new ServiceMetaData()             { CodePage = "ISO-8859-2", Name = "žádost o bezdlužnost" } },
        { "HDN", new ServiceMetaData()             { CodePage = "ISO-8859-2", Name = "hlášení dopravních nehod" } }
      };
    }

    internal static bool JePlatnaSluzba(string sluzba)
    {
      return VratZnameSluzby().ContainsKey(sluzba);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown code, just as VratPlatnouZP does.
    /// </summary>
    internal static ServiceMetaData VratPlatnouSluzbu(string sluzba)
    {
      return VratZnameSluzby()[sluzba];
    }

    /// <summary>
    /// Replaces the five XML-special characters with entities and copies every other char, so
    /// a"&lt;b becomes a&amp;quot;&amp;lt;b. A null string throws at the foreach; Atribut in
    /// PzpKomunikace passes an empty string instead of null.
    /// </summary>
    internal static String HtmlSpecialChars(String html)
    {
      System.Text.StringBuilder _res = new System.Text.StringBuilder(@"");
      foreach (char znak in html)
      {
        switch (znak)
        {
          case '&':
            { _res.Append(@"&amp;"); break; }
          case '>':
            { _res.Append(@"&gt;"); break; }
          case '<':
            { _res.Append(@"&lt;"); break; }
          case '\"':
            { _res.Append(@"&quot;"); break; }
          case '\'':
            { _res.Append(@"&apos;"); break; }
          default:
            { _res.Append(znak); break; }
        }
      }
      return _res.ToString();
    }

    internal static string ClearZero(string ws)
    {
      // Removes only one trailing NUL: "ab\0" gives "ab" and "ab\0\0" gives "ab\0". An empty
      // string is returned as is, and null throws.
      if ((ws.Length > 0) && ws.EndsWith("\0")) { return ws.Substring(0, ws.Length - 1); } else { return ws; }
    }

    /// <summary>
    /// Uppercases, drops every space and strips leading zeros, so "00 0a 1f" becomes "A1F".
    /// </summary>
    internal static string ModifySN(string sn)
    {
      // CustomCRLValidator zpetne pouzivaj pro sn pola SerialNumberValue, ktere maji tendenci mit pri inicializaci oriznute nuly na zacatku
      String a = String.Join("", sn.ToUpper().Split(' ')).TrimStart('0');
      // An all-zero serial such as "00 00" trims to "" and is restored as "0", while blank input
      // stays "", so the two cases stay apart.
      if ((a == "") && (sn.Trim() != ""))
      {
        a = "0";
      }
      return a;
    }

    /// <summary>
    /// Wraps the string into lines of at most 76 characters joined by CRLF, with no CRLF after the
    /// last line. For example, 200 characters give lines of 76, 76 and 48, and an empty string
    /// gives "".
    /// </summary>
    internal static string GetBase64Lines(string b64Str)
    {
    System.Text.StringBuilder outStr = new System.Text.StringBuilder();
     int i;
     Boolean first = true;
     for(i=0;i<b64Str.Length;i=i+76){
      if (!first) { outStr.Append("\r\n"); } first = false;
      outStr.Append(b64Str.Substring(i,Math.Min(76, b64Str.Length - i)));
     }
     return outStr.ToString();
    }

    internal static string ConvertStringToBase64(string str)
    {
      // Whitespace-only input also gives "" rather than the base64 of its spaces.
      if (str == null || str.Trim() == "") { return ""; }
      byte[] plainTextBytes = System.Text.Encoding.UTF8.GetBytes(str);
      return System.Convert.ToBase64String(plainTextBytes);
    }

    internal static string B64KomprimujString(string str)
    {
      string output = "";
      string zipPath = null;
      try
      {
        // GetTempFileName creates an empty file, which FileMode.Create then truncates and reuses.
        zipPath = Path.GetTempFileName();
        using (FileStream fs = new FileStream(zipPath, FileMode.Create))
        using (ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(archive.CreateEntry("request.xml").Open()))
        {
          writer.Write(str);
        }
        // The read happens after the using block because disposing the archive writes the zip's
        // central directory and closing the stream flushes it; bytes read earlier would form an
        // incomplete zip.
        output = Convert.ToBase64String(File.ReadAllBytes(zipPath));
      }
      catch
      {
        // Any failure is reported as an empty string, so callers cannot tell an error from empty
        // output.
        output = "";
      }
      finally
      {
        // Deletes the temporary file on success and failure alike; if GetTempFileName itself
        // failed, zipPath is still null and nothing is deleted.
        if (zipPath != null) { File.Delete(zipPath); }
      }
      return output;
    }

    /// <summary>
    /// Writes nothing and creates nothing unless the log folder already exists, so logging is
    /// switched on by creating that folder; each call appends to one file inside it.
    /// </summary>
    internal static void Loguj(string AText)
    {
      String logDir = @"c:\PortalZP_Log";
      if (!System.IO.Directory.Exists(logDir)) { return; }
      string logString = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " ";
      // Each line of a multi-line text gets its own timestamp. With T as the time prefix, "a\r\nb"
      // is written as "T a\r\nT b\r\n". CRLFs are folded to LF first, so both line-end styles are
      // handled.
      AText = AText.Trim().Replace("\r\n", "\n");
      AText = AText.Replace("\n", "\r\n" + logString);
      System.IO.File.AppendAllText(logDir + @"\PzpCSharpDll.log", logString + AText + "\r\n");
    }

    /// <summary>
    /// toto bude jen pro nejake extrem drouhe textove zpravy
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    internal static string MyURIEncodeString(string str)
    {
      // Escapes the text in pieces of 32000 characters and joins the results. For 70000 characters
      // cntCh is 2, giving pieces 0–31999, 32000–63999 and a last piece of 6000. When the length
      // is an exact multiple, the last piece is empty and adds nothing.
      int StepLen = 32000;
      System.Text.StringBuilder writeBuffer = new System.Text.StringBuilder();
      int cntCh = str.Length / StepLen;
      for (int ii = 0; ii <= cntCh; ii++)
      {
        writeBuffer.Append(System.Uri.EscapeDataString(ii < cntCh ? str.Substring(ii * StepLen, StepLen) : str.Substring(ii * StepLen)));
      }
      return writeBuffer.ToString();
    }

    /// <summary>
    /// Puts an ISO-8859-2 declaration before the text, converts its UTF-8 bytes into ISO-8859-2
    /// bytes and returns base64 that InsertLineBreaks splits into 76-character lines. The
    /// declaration therefore matches the bytes actually encoded.
    /// </summary>
    internal static string CreateB64Iso88592Xml(string utf8InnerXml)
    {
      string iso88592Xml = @"<?xml version=""1.0"" encoding=""ISO-8859-2""?>" + "\r\n" + utf8InnerXml;
      // nasledujici radek resi win1250 machine jako ISO-8859-2
      return System.Convert.ToBase64String(System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding(@"ISO-8859-2"), System.Text.Encoding.UTF8.GetBytes(iso88592Xml)), Base64FormattingOptions.InsertLineBreaks);
    }
  }
}
