/*
 * Checks the request-building helpers of PzpKomUtils one by one. The cases are serial-number and
 * string trimming, 76-character Base64 line splitting, URL encoding of long text, XML escaping,
 * ISO-8859-2 XML wrapping, and whether compression leaves its output behind in the temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Syvafen.PortalZP.Internal;
using Xunit;

namespace Syvafen.PortalZP.Tests
{
  public class PzpKomUtilsTests
  {
    [Fact]
    public void ModifySN_a_ClearZero_upravi_retezce_podepisovace()
    {
      // The expected values fix the rules: spaces and leading zeros are dropped, hex digits come
      // out upper case, all zeros give "0", and blank input gives "".
      Assert.Equal("A1B", PzpKomUtils.ModifySN("00 0a 1b"));
      Assert.Equal("0", PzpKomUtils.ModifySN("00 00"));
      Assert.Equal("", PzpKomUtils.ModifySN("  "));
      // Two trailing NULs keep one, so only the last character is removed.
      Assert.Equal("AB\0", PzpKomUtils.ClearZero("AB\0\0"));
      Assert.Equal("", PzpKomUtils.ClearZero(""));
    }

    [Fact]
    public void GetBase64Lines_a_MyURIEncodeString_deli_dlouhe_texty()
    {
      // 200 characters split into CRLF-joined lines of 76, 76 and 48 (76+76+48=200).
      Assert.Equal(new[] { 76, 76, 48 }, Array.ConvertAll(PzpKomUtils.GetBase64Lines(new String('A', 200)).Split(new[] { "\r\n" }, StringSplitOptions.None), r => r.Length));
      // Exactly 76 characters stay one line, with no trailing CRLF.
      Assert.Equal(new String('A', 76), PzpKomUtils.GetBase64Lines(new String('A', 76)));
      // The é and the reserved characters sit at positions 31999 to 32002, so a round trip checks
      // the text around the 32000th character.
      String dlouhy = new String('a', 31999) + "é& =" + new String('b', 32000);
      Assert.Equal(dlouhy, WebUtility.UrlDecode(PzpKomUtils.MyURIEncodeString(dlouhy)));
      Assert.Equal(new String('c', 64000), PzpKomUtils.MyURIEncodeString(new String('c', 64000)));
    }

    [Fact]
    public void HtmlSpecialChars_a_CreateB64Iso88592Xml_pripravi_data_pozadavku()
    {
      Assert.Equal("&lt;a b=&quot;1&quot; c=&apos;2&apos;&gt;&amp;ž", PzpKomUtils.HtmlSpecialChars("<a b=\"1\" c='2'>&ž"));
      Byte[] xml = Convert.FromBase64String(PzpKomUtils.CreateB64Iso88592Xml("<a>žluťoučký</a>"));
      Assert.Equal("<?xml version=\"1.0\" encoding=\"ISO-8859-2\"?>\r\n<a>žluťoučký</a>", Encoding.GetEncoding("ISO-8859-2").GetString(xml));
    }

    [Fact]
    public void B64KomprimujString_nenechava_docasny_soubor()
    {
      String[] pred = Directory.GetFiles(Path.GetTempPath());
      Byte[] zip = Convert.FromBase64String(PzpKomUtils.B64KomprimujString("<a>data</a>"));
      Assert.NotEmpty(zip);
      // Only files that are new in the temp folder are compared against the compressed bytes.
      Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath()).Except(pred), f => new FileInfo(f).Length == zip.Length && File.ReadAllBytes(f).SequenceEqual(zip));
    }
  }
}
