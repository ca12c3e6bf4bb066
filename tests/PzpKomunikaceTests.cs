using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Syvafen.PortalZP.Tests
{
  /// <summary>
  /// Starts the gateway's stand-in (stubs/portal, built by the same solution) on a free port of
  /// 127.0.0.1 and makes the signing PEM that PZP_SIGNER_PEM names for the signer's stand-in.
  /// </summary>
  public class BranaZP : IDisposable
  {
    public readonly String Adresa;
    public readonly String PodpisPem = Path.Combine(Path.GetTempPath(), "pzp-test-" + Guid.NewGuid() + ".pem");
    public readonly X509Certificate2 Certifikat;
    private readonly Process portal;
    private readonly List<String> vystup = new List<String>();

    public BranaZP()
    {
      // The base directory is like root/tests/bin/Debug/net10.0/. Trimming the slash makes Parent
      // step up: four levels reach root, and Parent.Name is the build configuration, here Debug.
      DirectoryInfo vystupTestu = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
      String portalDll = Path.Combine(vystupTestu.Parent.Parent.Parent.Parent.FullName, "stubs", "portal", "bin", vystupTestu.Parent.Name, "net10.0", "portal.dll");
      Adresa = "http://127.0.0.1:" + VolnyPort() + "/";
      portal = Process.Start(new ProcessStartInfo("dotnet", "\"" + portalDll + "\" " + new Uri(Adresa).Port) { UseShellExecute = false, RedirectStandardOutput = true });
      // Lines arrive on another thread, so the list is locked. A null Data marks the end of the
      // stream.
      portal.OutputDataReceived += (s, e) => { lock (vystup) { if (e.Data != null) { vystup.Add(e.Data); } } };
      portal.BeginOutputReadLine();
      // Key and certificate go into the same PEM, and -nodes leaves the key unencrypted.
      Process openssl = Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=Test -keyout " + PodpisPem + " -out " + PodpisPem) { UseShellExecute = false, RedirectStandardError = true });
      // Draining stderr before WaitForExit stops a full pipe from blocking openssl.
      openssl.StandardError.ReadToEnd();
      openssl.WaitForExit();
      // This variable is process-wide, so Chyby_konci_v_KodChyby has to restore it after clearing
      // it.
      Environment.SetEnvironmentVariable("PZP_SIGNER_PEM", PodpisPem);
      CekejNaRadek("Brána ZP naslouchá");
      Certifikat = new X509Certificate2(new WebClient().DownloadData(Adresa + "portal_sign.pem"));
    }

    public static int VolnyPort()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    public String CekejNaRadek(String zacatek)
    {
      for (int i = 0; i < 600 && !portal.HasExited; i++)
      {
        lock (vystup)
        {
          String radek = vystup.FirstOrDefault(r => r.StartsWith(zacatek));
          if (radek != null) { vystup.Remove(radek); return radek.Substring(zacatek.Length); }
        }
        Thread.Sleep(100);
      }
      throw new TimeoutException("Brána ZP nevypsala: " + zacatek);
    }

    public void Dispose()
    {
      portal.Kill();
      portal.WaitForExit();
      File.Delete(PodpisPem);
    }
  }

  public class PzpKomunikaceTests : IClassFixture<BranaZP>
  {
    private readonly BranaZP brana;

    public PzpKomunikaceTests(BranaZP brana)
    {
      this.brana = brana;
    }

    private PzpKomunikace Komunikace(String adresa = null)
    {
      // Diacritics and the characters <, & and > in the software info go into every request, so
      // each test also exercises their encoding.
      return new PzpKomunikace(new SWInfoRec { Nazev = "Test", Verze = "1.0", Vyrobce = "Žluťoučký kůň", Helpline = "<555 & 666>" }) { AdresaPortalu = adresa ?? brana.Adresa };
    }

    private static String Text(PzpKomunikaceOdpoved odpoved)
    {
      return odpoved.DataOdpovedi.Kodovani.GetString(odpoved.DataOdpovedi.Data);
    }

    /// <summary>
    /// One file is sent in both services, but the XML body only with VERPOJ. With HOZ, the protocol
    /// must not list request.xml.
    /// </summary>
    [Fact]
    public async Task CERT_podani_dostane_IdPodani_a_overenou_odpoved_v_kodovani_sluzby()
    {
      String soubor = Path.GetTempFileName();
      File.WriteAllText(soubor, "dávka");
      try
      {
        foreach (String sluzba in new[] { "VERPOJ", "HOZ" })
        {
          PzpKomunikaceResult res = await Komunikace().OdeslatPozadavek("PILOT", sluzba, new PzpAuthRec { AuthTyp = PzpAuthTyp.CERT }, sluzba == "VERPOJ" ? "<dotaz>Novák</dotaz>" : null, new[] { soubor });
          Assert.Equal("", res.KodChyby);
          Assert.True(res.IdPodani > 0);
          Assert.Equal("", res.Varovani);
          // The expected serial has its leading zeros trimmed, matching the format that ModifySN
          // produces.
          Assert.Equal(brana.Certifikat.SerialNumber.TrimStart('0'), res.PodpisCertSN);
          Assert.Equal(brana.Certifikat.Issuer, res.PodpisCertIDN);
          PzpKomunikaceOdpoved protokol = Assert.Single(res.Odpoved);
          Assert.Equal("protokol.txt", protokol.NazevDat);
          Assert.Equal(PzpKomunikaceFormatOdpovedi.TEXT, protokol.FormatOdpovedi);
          Assert.StartsWith("Účel: " + sluzba + "\r\nPřihlášení: CERT\r\n", Text(protokol));
          Assert.Contains("Soubor " + Path.GetFileName(soubor) + ": 6 B", Text(protokol));
          Assert.Equal(sluzba == "VERPOJ", Text(protokol).Contains("Soubor request.xml: "));
        }
      }
      finally
      {
        File.Delete(soubor);
      }
    }

    [Fact]
    public async Task SMS_autorizace_posle_kod_se_kterym_projde_podani()
    {
      PzpAuthRec auth = new PzpAuthRec { AuthTyp = PzpAuthTyp.SMS, SmsLogin = "novak" };
      PzpKomunikaceResult autorizace = await Komunikace().OdeslatPozadavek("PILOT", "AUTORIZACE", auth, null, null);
      Assert.Equal("", autorizace.KodChyby);
      auth.SmsKod = brana.CekejNaRadek("SMS novak: ");
      PzpKomunikaceResult res = await Komunikace().OdeslatPozadavek("PILOT", "VERPOJ", auth, "<dotaz/>", null);
      Assert.Equal("", res.KodChyby);
      Assert.True(res.IdPodani > autorizace.IdPodani);
      Assert.StartsWith("Účel: VERPOJ\r\nPřihlášení: SMS\r\n", Text(res.Odpoved[0]));
    }

    [Fact]
    public async Task Chyby_konci_v_KodChyby()
    {
      PzpAuthRec sms = new PzpAuthRec { AuthTyp = PzpAuthTyp.SMS, SmsLogin = "nikdo", SmsKod = "123456" };
      PzpKomunikaceResult res = await Komunikace().OdeslatPozadavek("XYZ", "VERPOJ", sms, "<dotaz/>", null);
      Assert.Contains("XYZ", res.KodChyby);
      Assert.Null(res.DebugXmlVyzva.Data);
      res = await Komunikace().OdeslatPozadavek("PILOT", "verpoj", sms, "<dotaz/>", null);
      Assert.Contains("verpoj", res.KodChyby);
      Assert.Null(res.DebugXmlVyzva.Data);

      res = await Komunikace().OdeslatPozadavek("PILOT", "VERPOJ", sms, "<dotaz/>", null);
      Assert.Equal("Neplatný SMS kód", res.KodChyby);
      // A rejected filing leaves IdPodani at 0.
      Assert.Equal(0, res.IdPodani);

      res = await Komunikace("http://127.0.0.1:" + BranaZP.VolnyPort() + "/").OdeslatPozadavek("PILOT", "VERPOJ", sms, "<dotaz/>", null);
      // The status is 0 because no HTTP response arrived. The length check makes sure some message
      // follows the prefix.
      Assert.StartsWith("HTTP 0: ", res.KodChyby);
      Assert.True(res.KodChyby.Length > 8);

      Environment.SetEnvironmentVariable("PZP_SIGNER_PEM", null);
      try
      {
        res = await Komunikace().OdeslatPozadavek("PILOT", "VERPOJ", new PzpAuthRec { AuthTyp = PzpAuthTyp.CERT }, "<dotaz/>", null);
        Assert.Contains("PZP_SIGNER_PEM", res.KodChyby);
        Assert.Null(res.DebugXmlVyzva.Data);
      }
      finally
      {
        // Restored because the other tests share the fixture and need signing to work.
        Environment.SetEnvironmentVariable("PZP_SIGNER_PEM", brana.PodpisPem);
      }
    }
  }
}
