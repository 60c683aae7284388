/*
 * Checks the Authenticode helpers against signed.exe, which is signed with a test certificate. The
 * root-hash check passes only when that certificate's hash is listed, matches it in either letter
 * case and expands environment variables in the path. The chain-trust check and the DLL check both
 * reject the file.
 */
using System;
using System.IO;
using Intel.Cyrator.Security.Authenticode;
using Xunit;

namespace DiscoveryTool.Tests
{
    public class SignatureTests
    {
        // signed.exe is signed with a self-made test certificate; this is that certificate's hash.
        const string TestCertificateHash = "0F711D34659D447BBD70A0C9C75571F8E41F3AA7";

        [Fact]
        public void OnlyTheListedCertificateHashesAndATrustedChainPass()
        {
            var signedFile = Path.Combine(Machine.TestDir, "signed.exe");

            // The built-in hash list does not include the test certificate, so the check fails.
            Assert.False(Authenticode.VerifyFileSignatureRootHash(signedFile, Authenticode.IntelHash));
            // A lowercased hash still matches.
            Assert.True(Authenticode.VerifyFileSignatureRootHash(signedFile, new[] { TestCertificateHash.ToLower() }));
            Environment.SetEnvironmentVariable("DISCOVERYTOOL_TESTDIR", Path.GetDirectoryName(signedFile));
            // The %DISCOVERYTOOL_TESTDIR% path only resolves after the environment variable set
            // above is expanded.
            Assert.True(Authenticode.VerifyFileSignatureRootHash(Path.Combine("%DISCOVERYTOOL_TESTDIR%", "signed.exe"), new[] { TestCertificateHash }));
            // Only the root hash is accepted; the chain-trust and DLL checks still return false
            // for this file.
            Assert.False(Authenticode.VerifyFileTrust(signedFile));
            Assert.False(Authenticode.AuthenticateDLL(signedFile));
        }
    }
}
