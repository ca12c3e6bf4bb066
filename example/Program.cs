/*
 * Sends one request to a Portál ZP address given on the command line and prints the result fields
 * and each decoded reply. The fourth argument picks the login: "SMS:login[:kod]" gives SMS login,
 * anything else gives CERT. Files from the sixth argument on go with the request.
 */
using System;
using System.Linq;

namespace Syvafen.PortalZP.Priklad
{
  /// <summary>
  /// Sends one request through PzpKomunikace and prints what came back.
  /// </summary>
  class Program
  {
    static int Main(string[] args)
    {
      // ADRESA, ZP, SLUZBA, login and XML are all required. Fewer than five arguments print usage
      // and exit with 1.
      if (args.Length < 5)
      {
        Console.WriteLine("Použití: mono Priklad.exe ADRESA ZP SLUZBA CERT|SMS:login[:kod] XML [SOUBOR...]");
        return 1;
      }
      // For example, "SMS:novak:123456" gives login "novak" and code "123456", while "SMS:novak"
      // leaves the code empty.
      String[] prihlaseni = args[3].Split(':');
      PzpAuthRec auth = new PzpAuthRec
      {
        AuthTyp = prihlaseni[0] == "SMS" ? PzpAuthTyp.SMS : PzpAuthTyp.CERT,
        SmsLogin = prihlaseni.Length > 1 ? prihlaseni[1] : "",
        SmsKod = prihlaseni.Length > 2 ? prihlaseni[2] : ""
      };
      PzpKomunikace komunikace = new PzpKomunikace(new SWInfoRec { Nazev = "Priklad", Verze = "1.0", Vyrobce = "", Helpline = "" }) { AdresaPortalu = args[0] };
      // Blocks on the task until the exchange ends, since Main is synchronous.
      PzpKomunikaceResult res = komunikace.OdeslatPozadavek(args[1], args[2], auth, args[4], args.Skip(5).ToArray()).Result;
      Console.WriteLine("IdPodani: " + res.IdPodani);
      Console.WriteLine("KodChyby: " + res.KodChyby);
      Console.WriteLine("Varovani: " + res.Varovani + " " + res.DebugInterniVarovani);
      Console.WriteLine("PodpisCertSN: " + res.PodpisCertSN);
      Console.WriteLine("PodpisCertIDN: " + res.PodpisCertIDN);
      foreach (PzpKomunikaceOdpoved odpoved in res.Odpoved)
      {
        Console.WriteLine("--- " + odpoved.NazevDat + " (" + odpoved.FormatOdpovedi + ")");
        Console.WriteLine(odpoved.DataOdpovedi.Kodovani.GetString(odpoved.DataOdpovedi.Data));
      }
      // Exit code 2 tells a portal or transport error (non-empty KodChyby) apart from usage error
      // 1.
      return res.KodChyby == "" ? 0 : 2;
    }
  }
}
