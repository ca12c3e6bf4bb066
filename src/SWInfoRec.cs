/*
 * Identifies the calling software; all four fields go into the SW element, and Nazev also becomes
 * the user agent.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Syvafen.PortalZP
{
  public struct SWInfoRec
  {
    public String Nazev;
    public String Verze;
    public String Vyrobce;
    public String Helpline;
  }
}
