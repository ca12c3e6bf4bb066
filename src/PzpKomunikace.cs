using System;
using System.Text;

namespace Syvafen.PortalZP
{
  /// <summary>
  /// Odpoved can hold several named response parts, each with its own encoding and format. The
  /// Debug fields carry the raw exchanged XML.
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

  /// <summary>
  /// Data holds the raw bytes and Kodovani is the encoding needed to turn them into text.
  /// </summary>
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
