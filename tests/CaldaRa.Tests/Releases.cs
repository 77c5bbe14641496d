/*
 * Builds signed release envelopes for the tests. Root comes from this source's compile-time path,
 * and Keys reads each key ring's secret key once, unlocking it with an empty passphrase. Sign
 * returns a JSON object whose Manifest and Signature fields are both base64. Its optional
 * parameters let tests swap the key, signature type, hash, signature count, or the manifest text
 * that is sent.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace CaldaRa.Tests
{
    /// <summary>
    /// Signs release envelopes with the stand-in secret keys in stubs/, as the maker's release does.
    /// </summary>
    static class Releases
    {
        /// <summary>
        /// Mixes lower- and upper-case hex; VerifyTests expects it back unchanged.
        /// </summary>
        public const string Digest="0123456789abcdef0123456789abcdef0123456789ABCDEF0123456789ABCDEF";
        /// <summary>
        /// Tests change this text by plain string replacement, so each fragment they replace must
        /// occur only once in it.
        /// </summary>
        public const string Manifest="{\"Product\":\"TMF.Tweaker\",\"Channel\":\"stable\",\"Version\":\"2.4.1\","+
            "\"Bytes\":1048576,\"Sha256\":\""+Digest+"\",\"PackageBytes\":2048,\"PackageSha256\":\""+Digest+"\","+
            "\"MinimumVersion\":\"2.0.0\",\"Notice\":{\"Title\":\"Notes\",\"Text\":\"New.\",\"Link\":\"https://releases.example/notes\"}}";
        public static readonly string Root=RootOf();
        /// <summary>
        /// CallerFilePath fills file with this source's path at compile time; going two folders up
        /// from its directory gives the repository root.
        /// </summary>
        static string RootOf([CallerFilePath]string file="")
        {return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file),"..",".."));}
        /// <summary>
        /// Static fields initialize in textual order, so Root must stay declared above Keys or
        /// ReadKeys would combine a null root.
        /// </summary>
        public static readonly PgpKeyPair[] Keys=ReadKeys();
        static PgpKeyPair[] ReadKeys()
        {
            using(var stream=File.OpenRead(Path.Combine(Root,"stubs","release-keys.secret.gpg")))
                return new PgpSecretKeyRingBundle(stream).GetKeyRings().Select(ring=>ring.GetSecretKey())
                    .Select(key=>new PgpKeyPair(key.PublicKey,key.ExtractPrivateKey(new char[0]))).ToArray();
        }
        /// <summary>
        /// JSON envelope carrying sent (the manifest unless given) with count detached signatures
        /// by key over the manifest.
        /// </summary>
        public static byte[] Sign(string manifest,PgpKeyPair key=null,int type=PgpSignature.BinaryDocument,
            HashAlgorithmTag hash=HashAlgorithmTag.Sha256,int count=1,string sent=null)
        {
            key=key??Keys[0];
            var data=Encoding.UTF8.GetBytes(manifest);
            var signatures=new MemoryStream();
            // Each pass appends a whole signature packet to the same stream, so count 2 yields two
            // concatenated signatures over the same data.
            for(var i=0;i<count;i++)
            {
                var generator=new PgpSignatureGenerator(key.PublicKey.Algorithm,hash);
                generator.InitSign(type,key.PrivateKey);
                generator.Update(data);
                generator.Generate().Encode(signatures);
            }
            // The signatures always cover manifest while the envelope carries sent, so a different
            // sent text gives a signature that no longer matches; base64 needs no JSON escaping.
            return Encoding.UTF8.GetBytes("{\"Manifest\":\""+Convert.ToBase64String(Encoding.UTF8.GetBytes(sent??manifest))+
                "\",\"Signature\":\""+Convert.ToBase64String(signatures.ToArray())+"\"}");
        }
    }
}
