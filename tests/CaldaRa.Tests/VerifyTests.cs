/*
 * Tests ReleaseSignature.Verify and ParseManifest. Every bundled key must be accepted and the
 * manifest fields read back. Envelopes spoiled through the options of Releases.Sign must each fail
 * with their own InvalidDataException message. Manifests with one field replaced must fail
 * validation, and notice links must keep only the allowed forms. Rejected returns the message of
 * the exception Verify throws.
 */
using System;
using System.IO;
using System.Text;
using Ellerio.ReleaseTrust;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Xunit;

namespace CaldaRa.Tests
{
    public class VerifyTests
    {
        [Fact]
        public void AcceptsEachBundledKey()
        {
            // Checks every bundled key, not only the default first one.
            foreach(var key in Releases.Keys)
            {
                var manifest=ReleaseSignature.Verify(Releases.Sign(Releases.Manifest,key));
                Assert.Equal("2.4.1",manifest.Version);
                Assert.Equal(1048576,manifest.Bytes);
                Assert.Equal(Releases.Digest,manifest.Sha256);
                Assert.Equal("Notes",manifest.Notice.Title);
                Assert.Equal("New.",manifest.Notice.Text);
                Assert.Equal("https://releases.example/notes",manifest.Notice.Link);
            }
        }
        [Fact]
        public void RejectsBadSignatures()
        {
            var generator=new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            // A freshly generated Ed25519 key that is not in the bundle.
            var stranger=new PgpKeyPair(PublicKeyAlgorithmTag.EdDsa_Legacy,generator.GenerateKeyPair(),DateTime.UtcNow);
            // The signature covers version 2.4.1 but the envelope carries 2.4.2.
            Assert.Equal("Invalid release signature.",Rejected(Releases.Sign(Releases.Manifest,
                sent:Releases.Manifest.Replace("2.4.1","2.4.2"))));
            Assert.Equal("Unexpected release signer.",Rejected(Releases.Sign(Releases.Manifest,stranger)));
            // Two signatures in one envelope are refused with this message.
            Assert.Equal("Missing release signature.",Rejected(Releases.Sign(Releases.Manifest,count:2)));
            // A text-document signature type and a SHA-1 hash each get the signer-or-algorithm
            // message.
            Assert.Equal("Unexpected release signer or algorithm.",Rejected(Releases.Sign(Releases.Manifest,
                type:PgpSignature.CanonicalTextDocument)));
            Assert.Equal("Unexpected release signer or algorithm.",Rejected(Releases.Sign(Releases.Manifest,
                hash:HashAlgorithmTag.Sha1)));
            // Note text of 32 KiB makes the manifest large enough to be refused with its own
            // message.
            Assert.Equal("Release information is too large.",Rejected(Releases.Sign(Releases.Manifest.Replace(
                "New.",new string('x',32*1024)))));
        }
        /// <summary>
        /// Each row replaces one fragment: cutting the first hex digit leaves a 63-character
        /// Sha256, a g is not hex, 1073741825 is 2^30+1, 2.5.0 is above version 2.4.1, and two-part
        /// versions are malformed.
        /// </summary>
        [Theory]
        [InlineData("\"TMF.Tweaker\"","\"TMF.Other\"","Invalid stable release.")]
        [InlineData("\"stable\"","\"beta\"","Invalid stable release.")]
        [InlineData("\"2.4.1\"","\"2.4\"","Invalid stable release.")]
        [InlineData("1048576","0","Invalid stable release.")]
        [InlineData("2048","1073741825","Invalid stable release.")]
        [InlineData("\"Sha256\":\"0","\"Sha256\":\"","Invalid stable release.")]
        [InlineData("\"PackageSha256\":\"0","\"PackageSha256\":\"g","Invalid stable release.")]
        [InlineData("\"2.0.0\"","\"2.5.0\"","Invalid minimum supported version.")]
        [InlineData("\"2.0.0\"","\"2.0\"","Invalid minimum supported version.")]
        public void RejectsInvalidManifests(string field,string value,string message)
        {
            var error=Assert.Throws<InvalidDataException>(()=>
                ReleaseSignature.ParseManifest(Encoding.UTF8.GetBytes(Releases.Manifest.Replace(field,value))));
            Assert.Equal(message,error.Message);
        }
        /// <summary>
        /// Explicit port 443 on the mirror host is kept; plain http, port 8443, a user name in the
        /// URL and a lookalike host are each dropped to null.
        /// </summary>
        [Theory]
        [InlineData("https://mirror.example:443/notes",true)]
        [InlineData("http://releases.example/notes",false)]
        [InlineData("https://releases.example:8443/notes",false)]
        [InlineData("https://user@releases.example/notes",false)]
        [InlineData("https://releases.example.evil/notes",false)]
        public void KeepsNoticeLinksOnReleaseHostsOnly(string link,bool kept)
        {
            var manifest=ReleaseSignature.ParseManifest(Encoding.UTF8.GetBytes(
                Releases.Manifest.Replace("https://releases.example/notes",link)));
            Assert.Equal(kept?link:null,manifest.Notice.Link);
        }
        static string Rejected(byte[] envelope)
        {return Assert.Throws<InvalidDataException>(()=>ReleaseSignature.Verify(envelope)).Message;}
    }
}
