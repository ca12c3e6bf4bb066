/*
 * Chooses certificate signing, or an SMS login whose login and code are sent.
 */
namespace Syvafen.PortalZP
{
  public struct PzpAuthRec
  {
    public PzpAuthTyp AuthTyp;
    public string SmsLogin;
    public string SmsKod;
  }

  public enum PzpAuthTyp
  {
    CERT,
    SMS
  }

}
