/*
 * Declares the x86 entry points of the native signer library, each bound by an explicit EntryPoint
 * to the export of the same name and called through AceSigner when the process is 32-bit. No
 * CallingConvention is given, so the platform default applies, which is stdcall on x86. String
 * parameters travel as COM BSTRs. For an out BStr, the marshaler turns the returned BSTR into a
 * String and frees the native copy. The library file is found through the normal DLL search path
 * and is bound on the first call.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvafen.PortalZP.Internal
{
  internal static class AceSigner32
  {
    #region import x86
    /// <summary>
    /// The text comes back only through the out string; the UInt32 is the status, as with the other
    /// imports.
    /// </summary>
    [DllImport(@"Signer.dll", EntryPoint = @"AboutW")]
    public static extern System.UInt32 AboutW([MarshalAs(UnmanagedType.BStr)] out String pbstrAbout);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCfgCodePageNumberW")]
    public static extern System.UInt32 SetCfgCodePageNumberW(Int16 nCfgCodePageNumber);
    [DllImport(@"Signer.dll", EntryPoint = @"GetCfgCodePageNumberW")]
    public static extern System.UInt32 GetCfgCodePageNumberW(out Int16 pnCfgCodePageNumber);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCfgSignatureHashAlgorithmNumberW")]
    public static extern System.UInt32 SetCfgSignatureHashAlgorithmNumberW(Int16 nCfgSignatureHashAlgorithmNumber);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCfgSigningCertificateHashAlgorithmNumberW")]
    public static extern System.UInt32 SetCfgSigningCertificateHashAlgorithmNumberW(Int16 nCfgSigningCertificateHashAlgorithmNumber);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCfgWarningDlgW")]
    public static extern System.UInt32 SetCfgWarningDlgW(Int16 lCfgWarningDlg);
    /// <summary>
    /// The four strings and lFlags go to the native side unchanged, and the resulting name returns
    /// in bstrFileName.
    /// </summary>
    [DllImport(@"Signer.dll", EntryPoint = @"GetFileNameDlgW")]
    public static extern System.UInt32 GetFileNameDlgW([MarshalAs(UnmanagedType.BStr)] String bstrFolder, [MarshalAs(UnmanagedType.BStr)] String bstrFile, [MarshalAs(UnmanagedType.BStr)] String bstrTitle, [MarshalAs(UnmanagedType.BStr)] String bstrFilter, UInt32 lFlags, [MarshalAs(UnmanagedType.BStr)] out String bstrFileName);
    [DllImport(@"Signer.dll", EntryPoint = @"GetLastCertSenderSignatureSNW")]
    public static extern System.UInt32 GetLastCertSenderSignatureSNW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastCertSenderSignatureSN);
    /// <summary>
    /// This is the only import without parameters, and its UInt32 is the error number itself.
    /// </summary>
    [DllImport(@"Signer.dll", EntryPoint = @"GetLastErrorNumberW")]
    public static extern System.UInt32 GetLastErrorNumberW();
    [DllImport(@"Signer.dll", EntryPoint = @"GetLastErrorStrW")]
    public static extern System.UInt32 GetLastErrorStrW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastErrorStr);
    /// <summary>
    /// eAddCerts is marshaled as a single byte, matching the sgAddCert constants in AceSigner.
    /// </summary>
    [DllImport(@"Signer.dll", EntryPoint = @"SignDetachedW")]
    public static extern System.UInt32 SignDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrMessage, [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature, Byte eAddCerts);
    [DllImport(@"Signer.dll", EntryPoint = @"SignFileDetachedW")]
    public static extern System.UInt32 SignFileDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrFiles, [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature, Byte eAddCerts);
    [DllImport(@"Signer.dll", EntryPoint = @"EncodeFileW")]
    public static extern System.UInt32 EncodeFileW([MarshalAs(UnmanagedType.BStr)] String bstrFiles, [MarshalAs(UnmanagedType.BStr)] out String pbstrEncodedFilesMessage);
    [DllImport(@"Signer.dll", EntryPoint = @"DecodeW")]
    public static extern System.UInt32 DecodeW([MarshalAs(UnmanagedType.BStr)] out String bstrEncodedMessage);
    [DllImport(@"Signer.dll", EntryPoint = @"GetLastMessageW")]
    public static extern System.UInt32 GetLastMessageW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastMessage);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCertStorePemW")]
    public static extern System.UInt32 SetCertStorePemW([MarshalAs(UnmanagedType.BStr)] String bstrCertStorePem);
    [DllImport(@"Signer.dll", EntryPoint = @"VerifyDetachedW")]
    public static extern System.UInt32 VerifyDetachedW([MarshalAs(UnmanagedType.BStr)] String bstrDetachedSignature, [MarshalAs(UnmanagedType.BStr)] String bstrMessage);
    [DllImport(@"Signer.dll", EntryPoint = @"SetCfgVerifyW")]
    public static extern System.UInt32 SetCfgVerifyW(Int64 lCfgVerify);
    /// <summary>
    /// uiIndex goes as an unsigned 32-bit value; the answer arrives through the out BSTR.
    /// </summary>
    [DllImport(@"Signer.dll", EntryPoint = @"GetSignedMessageSenderSignatureCertSNW")]
    public static extern System.UInt32 GetSignedMessageSenderSignatureCertSNW([MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage, UInt32 uiIndex, [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertSN);
    [DllImport(@"Signer.dll", EntryPoint = @"GetSignedMessageSenderSignatureCertIssuerStrX500W")]
    public static extern System.UInt32 GetSignedMessageSenderSignatureCertIssuerStrX500W([MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage, UInt32 uiIndex, [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertIssuerStrX500);
    #endregion
  }
}
