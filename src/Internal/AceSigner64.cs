/*
 * Declares managed entry points into the native Signer64.dll library, along with a few plain data
 * carriers. Every import uses the stdcall convention, exchanges text as COM BSTR strings and
 * returns the native result as an unsigned 32-bit number that callers must interpret themselves.
 * The configuration setters take 16-bit numbers, except the verify setting, which takes 64 bits.
 * These integer widths must match the native exports exactly, or the library reads its arguments
 * wrongly. The structs at the end only hold fields and have no behavior of their own.
 */
using System;
using System.Runtime.InteropServices;

namespace Syvafen.PortalZP.Internal
{
    /// <summary>
    /// Internal and static, so these imports can be reached only from inside this assembly. The DLL
    /// is located by name through the normal library search the first time any import is called.
    /// </summary>
    internal static class AceSigner64
    {
        /// <summary>
        /// For an out BSTR, the marshaller builds a managed String from the returned BSTR and then
        /// frees the native one, so callers get an ordinary string and own no native memory.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "AboutW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 AboutW([MarshalAs(UnmanagedType.BStr)] out String pbstrAbout);

        /// <summary>
        /// The code page number crosses as a 16-bit value. GetCfgCodePageNumberW below reads the
        /// stored value back through an out Int16 of the same width.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCfgCodePageNumberW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCfgCodePageNumberW(Int16 nCfgCodePageNumber);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetCfgCodePageNumberW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetCfgCodePageNumberW(out Int16 pnCfgCodePageNumber);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCfgSignatureHashAlgorithmNumberW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCfgSignatureHashAlgorithmNumberW(Int16 nCfgSignatureHashAlgorithmNumber);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCfgSigningCertificateHashAlgorithmNumberW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCfgSigningCertificateHashAlgorithmNumberW(Int16 nCfgSigningCertificateHashAlgorithmNumber);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCfgWarningDlgW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCfgWarningDlgW(Int16 lCfgWarningDlg);

        /// <summary>
        /// The four input strings are turned into temporary BSTRs for the call and released
        /// afterwards. lFlags is passed through unchanged as 32 bits, and the chosen name comes
        /// back through the final out BSTR.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetFileNameDlgW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetFileNameDlgW(
            [MarshalAs(UnmanagedType.BStr)] String bstrFolder,
            [MarshalAs(UnmanagedType.BStr)] String bstrFile,
            [MarshalAs(UnmanagedType.BStr)] String bstrTitle,
            [MarshalAs(UnmanagedType.BStr)] String bstrFilter,
            UInt32 lFlags,
            [MarshalAs(UnmanagedType.BStr)] out String bstrFileName);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLastCertSenderSignatureSNW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetLastCertSenderSignatureSNW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastCertSenderSignatureSN);

        /// <summary>
        /// Unlike the imports around it, this one takes no arguments, so its whole result is the
        /// returned UInt32.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLastErrorNumberW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetLastErrorNumberW();

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLastErrorStrW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetLastErrorStrW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastErrorStr);

        /// <summary>
        /// eAddCerts is declared as byte, so the native side receives an 8-bit value. Any wider
        /// value has to be cast down by the caller, and the cast drops its upper bits.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SignDetachedW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SignDetachedW(
            [MarshalAs(UnmanagedType.BStr)] String bstrMessage,
            [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature,
            byte eAddCerts);

        /// <summary>
        /// Same shape as SignDetachedW. The only difference is that the first string is named
        /// bstrFiles rather than a message.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SignFileDetachedW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SignFileDetachedW(
            [MarshalAs(UnmanagedType.BStr)] String bstrFiles,
            [MarshalAs(UnmanagedType.BStr)] out String pbstrDetachedSignature,
            byte eAddCerts);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "EncodeFileW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 EncodeFileW(
            [MarshalAs(UnmanagedType.BStr)] String bstrFiles,
            [MarshalAs(UnmanagedType.BStr)] out String pbstrEncodedFilesMessage);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "DecodeW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 DecodeW([MarshalAs(UnmanagedType.BStr)] out String bstrEncodedMessage);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetLastMessageW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetLastMessageW([MarshalAs(UnmanagedType.BStr)] out String pbstrLastMessage);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCertStorePemW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCertStorePemW([MarshalAs(UnmanagedType.BStr)] String bstrCertStorePem);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "VerifyDetachedW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 VerifyDetachedW(
            [MarshalAs(UnmanagedType.BStr)] String bstrDetachedSignature,
            [MarshalAs(UnmanagedType.BStr)] String bstrMessage);

        /// <summary>
        /// The only setter here that passes a 64-bit integer, so a caller holding an Int32 is
        /// widened implicitly.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "SetCfgVerifyW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 SetCfgVerifyW(Int64 lCfgVerify);

        /// <summary>
        /// uiIndex is passed as an unsigned 32-bit value alongside the whole signed message string.
        /// The issuer lookup below takes the same pair of arguments, so one index can be used for
        /// both calls.
        /// </summary>
        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetSignedMessageSenderSignatureCertSNW")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetSignedMessageSenderSignatureCertSNW(
            [MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage,
            UInt32 uiIndex,
            [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertSN);

        [DllImport("Signer64.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "GetSignedMessageSenderSignatureCertIssuerStrX500W")]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern UInt32 GetSignedMessageSenderSignatureCertIssuerStrX500W(
            [MarshalAs(UnmanagedType.BStr)] String bstrSignedMessage,
            UInt32 uiIndex,
            [MarshalAs(UnmanagedType.BStr)] out String pbstrSenderSignatureCertIssuerStrX500);
    }

    /// <summary>
    /// Holds two strings side by side with no validation, so either field may be null.
    /// </summary>
    internal struct PzpInputData
    {
        public String NazevSouboru;
        public String B64Obsah;
    }

    /// <summary>
    /// The response body is kept as raw bytes next to an Encoding, so turning it into text is left
    /// to whoever reads the struct.
    /// </summary>
    internal struct SSLResponse
    {
        /// <summary>
        /// Holds whatever integer the producer stores; nothing here restricts its range.
        /// </summary>
        public int httpCode;
        public byte[] httpResponse;
        public System.Text.Encoding httpEncoding;
    }

    internal struct ServiceMetaData
    {
        public String Name;
        /// <summary>
        /// The code page is stored as text, while SetCfgCodePageNumberW takes an Int16, so a
        /// conversion is needed before the two can be connected.
        /// </summary>
        public String CodePage;
    }

    /// <summary>
    /// Three independent strings. As a struct it is copied on assignment, so changing a copy leaves
    /// the original unchanged.
    /// </summary>
    internal struct ZPMetaData
    {
        public String Name;
        public String GateURL;
        public String CertUrl;
    }
}
