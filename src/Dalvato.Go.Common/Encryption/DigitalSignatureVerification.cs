/*
 * Decides whether a PE file bears a valid Authenticode signature from the single signer in
 * SignerName. The public method turns the reason string from Verify into false plus one log line.
 * It does the same with the message of any exception thrown while reading, decoding or checking.
 * Verify walks the DOS and PE headers to the certificate table and checks the CMS signature. It
 * then recomputes the file digest with the signed algorithm and demands the signer name and a
 * chain that builds, stopping at the first failure.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace Dalvato.Go.Common.Encryption
{
    /// <summary>
    /// Checks the Authenticode signature of a PE file: the signature must check, its digest must equal the
    /// file's own Authenticode hash, the signer must be Zallanex Electric and its chain must build to a root
    /// this machine trusts.
    /// </summary>
    public static class DigitalSignatureVerification
    {
        private const string SignerName = "Zallanex Electric";
        private const string SpcIndirectDataContentOid = "1.3.6.1.4.1.311.2.1.4";
        private const ushort WinCertTypePkcsSignedData = 0x0002;

        public static readonly bool AlsoCheckExeAndDllSignaturesDuringUpgrade = true;

        public static bool VerifyWithX509ZallanexElectricOnly(string file, Action<string> log = null)
        {
            try
            {
                var reason = Verify(File.ReadAllBytes(file));
                if (reason == null)
                {
                    return true;
                }

                log?.Invoke($"{file}: {reason}");
            }
            catch (Exception exc)
            {
                log?.Invoke($"{file}: {exc.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns null when the signature is trusted, else the reason why not.
        /// </summary>
        private static string Verify(byte[] data)
        {
            // The DOS header takes 0x40 bytes and holds, at 0x3C, the offset of the PE signature
            // read next.
            if (data.Length < 0x40 || data[0] != 'M' || data[1] != 'Z')
            {
                return "not a PE file.";
            }

            var peOffset = BitConverter.ToInt32(data, 0x3C);
            // Past the 4-byte signature and 20-byte COFF header, 152 bytes of optional header must
            // exist, enough for the PE32+ certificate entry at 144 plus its 8 bytes.
            if (peOffset < 0 || peOffset + 24 + 152 > data.Length || BitConverter.ToUInt32(data, peOffset) != 0x00004550)
            {
                return "not a PE file.";
            }

            var optionalHeader = peOffset + 24;
            var checksumOffset = optionalHeader + 64;
            // Magic 0x20B marks PE32+, whose data directories start 16 bytes later, which moves
            // the certificate entry from 128 to 144.
            var certificateEntryOffset = optionalHeader + (BitConverter.ToUInt16(data, optionalHeader) == 0x20B ? 144 : 128);
            var tableOffset = BitConverter.ToInt32(data, certificateEntryOffset);
            var tableSize = BitConverter.ToInt32(data, certificateEntryOffset + 4);

            // The table must lie after the entry so the hash ranges below are in order and
            // non-negative; the end is summed as long so it cannot wrap.
            if (tableSize < 8 || tableOffset < certificateEntryOffset + 8 || (long)tableOffset + tableSize > data.Length)
            {
                return "no signature.";
            }

            // Only the first WIN_CERTIFICATE is read: a 4-byte length that counts its own 8-byte
            // header, then the revision and type words.
            var certificateLength = BitConverter.ToInt32(data, tableOffset);
            if (BitConverter.ToUInt16(data, tableOffset + 6) != WinCertTypePkcsSignedData || certificateLength < 8 || certificateLength > tableSize)
            {
                return "no PKCS#7 signature.";
            }

            var cms = new SignedCms();
            cms.Decode(data.AsSpan(tableOffset + 8, certificateLength - 8));

            if (cms.ContentInfo.ContentType.Value != SpcIndirectDataContentOid)
            {
                return "not an Authenticode signature.";
            }

            // Checks only the signer's signature; trust in the certificate is judged by the chain
            // below, and failures throw into the caller's log.
            cms.CheckSignature(verifySignatureOnly: true);

            // SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }
            var content = new AsnReader(cms.ContentInfo.Content, AsnEncodingRules.BER).ReadSequence();
            content.ReadSequence();
            var digestInfo = content.ReadSequence();
            var algorithm = HashAlgorithmName.FromOid(digestInfo.ReadSequence().ReadObjectIdentifier());
            var signedDigest = digestInfo.ReadOctetString();

            // The Authenticode hash leaves out the checksum, the certificate-table entry and the table itself.
            using var hash = IncrementalHash.CreateHash(algorithm);
            // For a PE32 file with peOffset 0x80, the checksum sits at 0xD8 and the entry at
            // 0x118. The hashed bytes are then 0 to 0xD8, 0xDC to 0x118, 0x120 to tableOffset, and
            // all bytes after the table.
            hash.AppendData(data, 0, checksumOffset);
            hash.AppendData(data, checksumOffset + 4, certificateEntryOffset - checksumOffset - 4);
            hash.AppendData(data, certificateEntryOffset + 8, tableOffset - certificateEntryOffset - 8);
            hash.AppendData(data, tableOffset + tableSize, data.Length - tableOffset - tableSize);

            if (!hash.GetHashAndReset().SequenceEqual(signedDigest))
            {
                return "the file does not match its signature.";
            }

            var signer = cms.SignerInfos[0].Certificate;
            // Only the first signer is checked, and its simple name must match exactly, case
            // included.
            if (signer == null || signer.GetNameInfo(X509NameType.SimpleName, false) != SignerName)
            {
                return $"signed by '{signer?.Subject}', not by {SignerName}.";
            }

            using var chain = new X509Chain();
            // Certificates carried in the signature serve as intermediates, and revocation is not
            // checked.
            chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            if (!chain.Build(signer))
            {
                return "the signer's certificate is not trusted: " + string.Join(", ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
            }

            return null;
        }
    }
}
