/*
 * Routes each signer call to AceSigner32 or to AceSigner64, choosing on every call with IsWin32,
 * so the same assembly runs as a 32-bit or a 64-bit process. Each wrapper passes its arguments
 * unchanged and returns the native UInt32 status. PzpKomunikace treats a nonzero status as failure
 * and then reads the reason with GetLastErrorStrW. The SetCfg and SetCertStorePem calls take no
 * message, so PzpKomunikace issues them right before the signing or verifying call they belong to.
 * BSTR marshaling is governed by the extern declarations, not by the MarshalAs attributes repeated
 * on these managed methods.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvafen.PortalZP.Internal
{
  internal static class AceSigner
  {
    /// <summary>
    /// Values for the eAddCerts argument of SignDetachedW and SignFileDetachedW; PzpKomunikace
    /// passes sgAddCertSignature when it signs a request.
    /// </summary>
    public const Byte sgAddCertNone = 0;
    public const Byte sgAddCertSignature = 1;
    public const Byte sgAddCertSignatureAndKeyExchange = 2;

    /// <summary>
    /// IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so this reports the bitness of
    /// the process, not of Windows. A 32-bit process on 64-bit Windows still returns true and uses
    /// the x86 imports.
    /// </summary>
    public static bool IsWin32() { return IntPtr.Size == 4; }
    public static UInt32 AboutW(out String pbstrAbout)
    {
      if (IsWin32())
      { return AceSigner32.AboutW(out pbstrAbout); }
      else
      { return AceSigner64.AboutW(out pbstrAbout); }
    }
    /// <summary>
    /// Takes an Encoding.CodePage number cast to Int16, for example 28592 for ISO-8859-2.
    /// PzpKomunikace sets it from the service encoding before signing, and from the reply's HTTP
    /// encoding before verifying.
    /// </summary>
    public static UInt32 SetCfgCodePageNumberW(Int16 nCfgCodePageNumber)
    {
      if (IsWin32())
      { return AceSigner32.SetCfgCodePageNumberW(nCfgCodePageNumber); }
      else
      { return AceSigner64.SetCfgCodePageNumberW(nCfgCodePageNumber); }
    }
    public static UInt32 GetCfgCodePageNumberW(out Int16 pnCfgCodePageNumber)
    {
      if (IsWin32())
      { return AceSigner32.GetCfgCodePageNumberW(out pnCfgCodePageNumber); }
      else
      { return AceSigner64.GetCfgCodePageNumberW(out pnCfgCodePageNumber); }
    }
    public static UInt32 SetCfgSignatureHashAlgorithmNumberW(Int16 nCfgSignatureHashAlgorithmNumber)
    {
      if (IsWin32())
      { return AceSigner32.SetCfgSignatureHashAlgorithmNumberW(nCfgSignatureHashAlgorithmNumber); }
      else
      { return AceSigner64.SetCfgSignatureHashAlgorithmNumberW(nCfgSignatureHashAlgorithmNumber); }
    }
    public static UInt32 SetCfgSigningCertificateHashAlgorithmNumberW(Int16 nCfgSigningCertificateHashAlgorithmNumber)
    {
      if (IsWin32())
      { return AceSigner32.SetCfgSigningCertificateHashAlgorithmNumberW(nCfgSigningCertificateHashAlgorithmNumber); }
      else
      { return AceSigner64.SetCfgSigningCertificateHashAlgorithmNumberW(nCfgSigningCertificateHashAlgorithmNumber); }
    }
    public static UInt32 SetCfgWarningDlgW(Int16 lCfgWarningDlg)
    {
      if (IsWin32())
      { return AceSigner32.SetCfgWarningDlgW(lCfgWarningDlg); }
      else
      { return AceSigner64.SetCfgWarningDlgW(lCfgWarningDlg); }
    }
    public static UInt32 GetFileNameDlgW([MarshalAs(UnmanagedType.BStr)] String bstrFolder, [MarshalAs(UnmanagedType.BStr)] String bstrFile, [MarshalAs(UnmanagedType.BStr)] String bstrTitle, [MarshalAs(UnmanagedType.BStr)] String bstrFilter, UInt32 lFlags, [MarshalAs(UnmanagedType.BStr)] out String bstrFileName)
    {
      if (IsWin32())
      { return AceSigner32.GetFileNameDlgW(bstrFolder, bstrFile, bstrTitle, bstrFilter, lFlags, out bstrFileName); }
      else
      { return AceSigner64.GetFileNameDlgW(bstrFolder, bstrFile, bstrTitle, bstrFilter, lFlags, out bstrFileName); }
    }
    public static UInt32 GetLastCertSenderSignatureSNW(out String pbstrLastCertSenderSignatureSN)
    {
      if (IsWin32())
      { return AceSigner32.GetLastCertSenderSignatureSNW(out pbstrLastCertSenderSignatureSN); }
      else
      { return AceSigner64.GetLastCertSenderSignatureSNW(out pbstrLastCertSenderSignatureSN); }
    }
    /// <summary>
    /// Unlike the other wrappers, the UInt32 returned here is the error number itself, not a
    /// status.
    /// </summary>
    public static UInt32 GetLastErrorNumberW()
    {
      if (IsWin32())
      { return AceSigner32.GetLastErrorNumberW(); }
      else
      { return AceSigner64.GetLastErrorNumberW(); }
    }
    /// <summary>
    /// PzpKomunikace reads this after a nonzero status; it turns a null string into an empty one
    /// and removes one trailing NUL with ClearZero.
    /// </summary>
    public static UInt32 GetLastErrorStrW(out String pbstrLastErrorStr)
    {
      if (IsWin32())
      { return AceSigner32.GetLastErrorStrW(out pbstrLastErrorStr); }
      else
      { return AceSigner64.GetLastErrorStrW(out pbstrLastErrorStr); }
    }
    /// <summary>
    /// bstrMessage is the exact text that is signed. PzpKomunikace strips one trailing NUL from the
    /// returned signature and wraps it into 76-character lines between PKCS7 markers.
    /// </summary>
    public static UInt32 SignDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrMessage, [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature, Byte eAddCerts)
    {
      if (IsWin32())
      { return AceSigner32.SignDetachedW(bstrMessage, out pbstrDetachedSignature, eAddCerts); }
      else
      { return AceSigner64.SignDetachedW(bstrMessage, out pbstrDetachedSignature, eAddCerts); }
    }
    public static UInt32 SignFileDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrFiles, [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature, Byte eAddCerts)
    {
      if (IsWin32())
      { return AceSigner32.SignFileDetachedW(bstrFiles, out pbstrDetachedSignature, eAddCerts); }
      else
      { return AceSigner64.SignFileDetachedW(bstrFiles, out pbstrDetachedSignature, eAddCerts); }
    }
    public static UInt32 EncodeFileW([MarshalAs(UnmanagedType.BStr)] String bstrFiles, [MarshalAs(UnmanagedType.BStr)] out String pbstrEncodedFilesMessage)
    {
      if (IsWin32())
      { return AceSigner32.EncodeFileW(bstrFiles, out pbstrEncodedFilesMessage); }
      else
      { return AceSigner64.EncodeFileW(bstrFiles, out pbstrEncodedFilesMessage); }
    }
    public static UInt32 DecodeW([MarshalAs(UnmanagedType.BStr)] out String bstrEncodedMessage)
    {
      if (IsWin32())
      { return AceSigner32.DecodeW(out bstrEncodedMessage); }
      else
      { return AceSigner64.DecodeW(out bstrEncodedMessage); }
    }
    public static UInt32 GetLastMessageW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastMessage)
    {
      if (IsWin32())
      { return AceSigner32.GetLastMessageW(out pbstrLastMessage); }
      else
      { return AceSigner64.GetLastMessageW(out pbstrLastMessage); }
    }
    /// <summary>
    /// Takes the PEM text itself, not a path. PzpKomunikace downloads the portal certificate and
    /// passes it here, then sets the code page and calls VerifyDetachedW.
    /// </summary>
    public static UInt32 SetCertStorePemW([MarshalAs(UnmanagedType.BStr)] String bstrCertStorePem)
    {
      if (IsWin32())
      { return AceSigner32.SetCertStorePemW(bstrCertStorePem); }
      else
      { return AceSigner64.SetCertStorePemW(bstrCertStorePem); }
    }
    /// <summary>
    /// The signature comes first and the signed text second. PzpKomunikace passes the base64 with
    /// its markers and whitespace removed, plus the raw text of the reply's Data element; a nonzero
    /// status counts as not verified.
    /// </summary>
    public static UInt32 VerifyDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrDetachedSignature, [MarshalAs(UnmanagedType.BStr)] String bstrMessage)
    {
      if (IsWin32())
      { return AceSigner32.VerifyDetachedW(bstrDetachedSignature, bstrMessage); }
      else
      { return AceSigner64.VerifyDetachedW(bstrDetachedSignature, bstrMessage); }
    }
    /// <summary>
    /// Unlike the other SetCfg calls, this one takes an Int64, passed through unchanged.
    /// </summary>
    public static UInt32 SetCfgVerifyW(Int64 lCfgVerify)
    {
      if (IsWin32())
      { return AceSigner32.SetCfgVerifyW(lCfgVerify); }
      else
      { return AceSigner64.SetCfgVerifyW(lCfgVerify); }
    }
    /// <summary>
    /// uiIndex is passed through; PzpKomunikace asks for index 0 after a successful verify and
    /// normalizes the serial with ModifySN.
    /// </summary>
    public static UInt32 GetSignedMessageSenderSignatureCertSNW([MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage, UInt32 uiIndex, [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertSN)
    {
      if (IsWin32())
      { return AceSigner32.GetSignedMessageSenderSignatureCertSNW(bstrSignedMessage, uiIndex, out pbstrSenderSignatureCertSN); }
      else
      { return AceSigner64.GetSignedMessageSenderSignatureCertSNW(bstrSignedMessage, uiIndex, out pbstrSenderSignatureCertSN); }
    }
    /// <summary>
    /// Returns the issuer as an X.500 string for the same index; PzpKomunikace only strips a
    /// trailing NUL from it.
    /// </summary>
    public static UInt32 GetSignedMessageSenderSignatureCertIssuerStrX500W([MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage, UInt32 uiIndex, [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertIssuerStrX500)
    {
      if (IsWin32())
      { return AceSigner32.GetSignedMessageSenderSignatureCertIssuerStrX500W(bstrSignedMessage, uiIndex, out pbstrSenderSignatureCertIssuerStrX500); }
      else
      { return AceSigner64.GetSignedMessageSenderSignatureCertIssuerStrX500W(bstrSignedMessage, uiIndex, out pbstrSenderSignatureCertIssuerStrX500); }
    }
  }
}
