/*
 * Fetches and verifies release data from a primary feed with a mirror as fallback. FetchBytesAsync
 * and DownloadAsync wrap each request in WithMirrorAsync, which retries transient failures and can
 * fall back to the mirror. OpenAsync bounds the wait for headers, and CopyAsync bounds each read
 * and the total size. Verify checks an OpenPGP signature over the manifest against an embedded
 * two-key bundle before ParseManifest validates its fields. Timeouts and dropped connections
 * surface as TimeoutException or HttpRequestException, which the retry loop treats as transient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;

namespace Ellerio.ReleaseTrust
{
    public static partial class ReleaseSignature
    {
        public const string Feed="https://releases.example/downloads/tweaker/";
        public const string Mirror="https://mirror.example/downloads/tweaker/";
        /// <summary>
        /// Redirects are not followed, so a 3xx answer counts as a non-success status; the infinite
        /// client timeout leaves all deadlines to OpenAsync and CopyAsync.
        /// </summary>
        static readonly HttpClient Client=new HttpClient(new HttpClientHandler
        {AllowAutoRedirect=false,CheckCertificateRevocationList=true})
        {
            Timeout=System.Threading.Timeout.InfiniteTimeSpan
        };
        /// <summary>
        /// JSON wrapper carrying the base64 manifest bytes and the base64 OpenPGP signature over
        /// them.
        /// </summary>
        public sealed class Envelope
        {
            public string Manifest{get;set;}=""; public string Signature{get;set;}="";
        }
        sealed class FeedHttpException:IOException
        {
            private int status;
            public FeedHttpException(int status):base("The update server answered HTTP "+status+".")
            {this.status=status;}
            /// <summary>
            /// 408, 429 and any 5xx status are retried; every other status fails the host at once.
            /// </summary>
            public bool Transient{ get {return status==408||status==429||(status>=500&&status<=599);} }
        }
        /// <summary>
        /// Fetches the envelope with no failure callback and no validation.
        /// </summary>
        public static Task<byte[]> FetchEnvelopeAsync(CancellationToken token)
        {return FetchBytesAsync("stable.signed.json",token);}
        public static Task<byte[]> FetchBytesAsync(string name,CancellationToken token,
            Action<string,Exception> failure=null,Action<byte[]> validate=null)
        {
            return WithMirrorAsync(name,async (url,ct)=>
            {
                using(var response=await OpenAsync(url,ct).ConfigureAwait(false))
                using(var source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using(var dest=new MemoryStream())
                {
                    // The 32 KiB limit matches the size Verify accepts, so a larger body fails in
                    // CopyAsync with InvalidDataException.
                    await CopyAsync(source,dest,32*1024,null,ct).ConfigureAwait(false);
                    var bytes=dest.ToArray();
                    // Validation runs inside the attempt, so its exception takes part in the retry
                    // decision just like a network error.
                    if(validate!=null)validate(bytes);
                    return bytes;
                }
            },token,failure);
        }
        public static async Task DownloadAsync(string name,string path,long size,string digest,
            Action<int> progress,CancellationToken token,Action<string,Exception> failure=null)
        {
            await WithMirrorAsync(name,async (url,ct)=>
            {
                using(var response=await OpenAsync(url,ct).ConfigureAwait(false))
                {
                    var length=response.Content.Headers.ContentLength;
                    // A declared length that disagrees with the manifest fails before any byte is
                    // read; a missing header is allowed, and the length is checked after copying.
                    if(length.HasValue&&length.Value!=size)throw new InvalidDataException("Unexpected download size.");
                    using(var source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(var dest=new FileStream(path,FileMode.Create,FileAccess.ReadWrite,FileShare.None,81920,
                        true))
                    {
                        progress(0);
                        // Percent comes from bytes written: 25,000,000 of 50,000,000 reports 50.
                        // Manifest assets are at least 1 byte, as ValidAsset requires.
                        await CopyAsync(source,dest,size,bytes=>progress((int)(100L*bytes/size)),ct).ConfigureAwait(false);
                        if(dest.Length!=size)throw new InvalidDataException("Download incomplete.");
                        dest.Position=0;
                        using(var sha=SHA256.Create())
                        {
                            // BitConverter gives dash-separated uppercase hex; removing the dashes
                            // leaves 64 characters, compared case-insensitively with the digest.
                            var hash=await Task.Run(()=>BitConverter.ToString(sha.ComputeHash(dest)).Replace("-",""),ct).ConfigureAwait(false);
                            if(!hash.Equals(digest,StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Download verification failed (SHA-256).");
                        }
                        // The value only satisfies WithMirrorAsync's generic result type.
                        return true;
                    }
                }
            },token,failure).ConfigureAwait(false);
        }
        static async Task<HttpResponseMessage> OpenAsync(string url,CancellationToken token)
        {
            using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Allows five seconds to receive response headers; body reads are timed separately
                // in CopyAsync.
                deadline.CancelAfter(TimeSpan.FromSeconds(5));
                HttpResponseMessage response;
                // A cancellation the caller did not request means the deadline fired, so it is
                // reported as a TimeoutException and counts as transient.
                try{ response=await Client.GetAsync(url,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false); }
                catch(OperationCanceledException error) when(!token.IsCancellationRequested)
                {throw new TimeoutException("The update server did not respond.",error);}
                if(response.IsSuccessStatusCode)return response;
                // Failed responses are disposed here, since only successful ones reach the
                // caller's using block.
                var status=response.StatusCode;response.Dispose();
                throw new FeedHttpException((int)status);
            }
        }
        internal static async Task<T> WithMirrorAsync<T>(string name,
            Func<string,CancellationToken,Task<T>> operation,CancellationToken token,
            Action<string,Exception> failure=null)
        {
            // Feed is tried first; Mirror is tried only after the Feed loop breaks.
            foreach(var host in new[]{Feed,Mirror})
            {
                var url=host+name;
                for(var attempt=1;;attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    try{return await operation(url,token).ConfigureAwait(false);}
                    catch(Exception error) when (!token.IsCancellationRequested)
                    {
                        // The callback sees every failed attempt, including those that are
                        // retried.
                        if(failure!=null)failure(url,error);
                        var transient=error is HttpRequestException||error is TimeoutException||
                            (error as FeedHttpException)?.Transient==true;
                        // Up to three attempts per host, with pauses of 250 ms and then 500 ms.
                        if(!transient||attempt==3)
                        {
                            // Only network errors and timeouts on Feed's final attempt move on to
                            // Mirror; HTTP status errors, data errors and any Mirror failure are
                            // rethrown as the same instance.
                            if((error is HttpRequestException||error is TimeoutException)&&host==Feed)break;
                            throw;
                        }
                        await Task.Delay(TimeSpan.FromMilliseconds(250*attempt),token).ConfigureAwait(false);
                    }
                }
            }
            throw new InvalidOperationException("No release endpoint was attempted.");
        }
        static async Task CopyAsync(Stream source,Stream dest,long limit,Action<long> progress,CancellationToken token)
        {
            var buffer=new byte[81920];
            // Disposing the source when the read deadline fires or the caller cancels unblocks a
            // read that ignores its token.
            using(var activity=CancellationTokenSource.CreateLinkedTokenSource(token))
            using(var guard=activity.Token.Register(source.Dispose))
                while(true)
                {
                    int read;
                    try
                    {
                        // The 15-second window restarts for every read and is lifted in finally,
                        // so writes and progress reports are not timed.
                        activity.CancelAfter(TimeSpan.FromSeconds(15));
                        read=await source.ReadAsync(buffer,0,buffer.Length,activity.Token)
                            .ConfigureAwait(false);
                    }
                    catch(Exception error) when(error is IOException||error is ObjectDisposedException||
                        error is OperationCanceledException||error is WebException)
                    {
                        // The order decides the exception type: caller cancellation first, then
                        // the read deadline as a timeout, and anything else as a dropped
                        // connection; WithMirrorAsync treats the last two as transient.
                        token.ThrowIfCancellationRequested();
                        if(activity.IsCancellationRequested)
                            throw new TimeoutException("The download stopped responding.",error);
                        throw new HttpRequestException("The connection was interrupted.",error);
                    }
                    finally{activity.CancelAfter(Timeout.Infinite);}
                    token.ThrowIfCancellationRequested();
                    // Covers a deadline that fired even though the read still completed.
                    if(activity.IsCancellationRequested)throw new TimeoutException("The download stopped responding.");
                    if(read==0)break;
                    // Checked before writing, so dest never grows past limit: with a limit of
                    // 32,768 and 30,000 bytes written, a read of 4,000 fails.
                    if(dest.Position+read>limit)throw new InvalidDataException("Unexpected download size.");
                    await dest.WriteAsync(buffer,0,read,token).ConfigureAwait(false);
                    if(progress!=null)progress(dest.Position);
                }
        }
        public static ReleaseManifest Verify(byte[] raw)
        {
            // The same 32 KiB cap as the fetch, which also covers files given on the command line.
            if(raw.Length>32*1024)throw new InvalidDataException("Release information is too large.");
            var envelope=Parse<Envelope>(raw);
            var manifest=Convert.FromBase64String(envelope.Manifest);
            var signatures=new PgpObjectFactory(Convert.FromBase64String(envelope.Signature)).NextPgpObject()
                as PgpSignatureList;
            // Requires exactly one signature, of binary-document type over SHA-256.
            if(signatures==null||signatures.Count!=1) throw new InvalidDataException("Missing release signature.");
            var signature=signatures[0];
            if(signature.SignatureType!=PgpSignature.BinaryDocument||
                signature.HashAlgorithm!=HashAlgorithmTag.Sha256) throw new InvalidDataException("Unexpected release signer or algorithm.");
            using(var trusted=typeof(ReleaseSignature).Assembly.GetManifestResourceStream("Ellerio.ReleaseKey")??
                throw new InvalidDataException("Missing release trust bundle."))
            {
                // The embedded bundle must hold exactly two key rings, and none whose primary key
                // carries the listed key ID.
                var keyRings=new PgpPublicKeyRingBundle(trusted).GetKeyRings().ToArray();
                if(keyRings.Length!=2||keyRings.Any(ring=>ring.GetPublicKey().KeyId==3804954179961951295L))
                    throw new InvalidDataException("The release trust bundle requires two replacement keys.");
                // Matches the signer by key ID against each ring's primary key only.
                var key=keyRings.Select(ring=>ring.GetPublicKey())
                    .SingleOrDefault(candidate=>candidate.KeyId==signature.KeyId)??
                        throw new InvalidDataException("Unexpected release signer.");
                // The signature covers the decoded manifest bytes, and the same bytes are parsed
                // afterwards, so what is parsed is exactly what was signed.
                signature.InitVerify(key);signature.Update(manifest);
                if(!signature.Verify()) throw new InvalidDataException("Invalid release signature.");
                return ParseManifest(manifest);
            }
        }
        internal static ReleaseManifest ParseManifest(byte[] data)
        {
            var manifest=Parse<ReleaseManifest>(data);
            // Product, channel, a three-part numeric version and both asset size and digest pairs
            // must all pass.
            if(manifest.Product!="TMF.Tweaker"||manifest.Channel!="stable"||
                !Regex.IsMatch(manifest.Version,@"\A[0-9]+\.[0-9]+\.[0-9]+\z")||
                                !ValidAsset(manifest.Bytes,manifest.Sha256)||
                    !ValidAsset(manifest.PackageBytes,manifest.PackageSha256))
                        throw new InvalidDataException("Invalid stable release.");
                if(manifest.MinimumVersion!=null)
                {
                    Version minimum;Version offered;
                    if(!Version.TryParse(manifest.MinimumVersion,out minimum)||
                        minimum.Build<0||minimum.Revision>=0||
                        !Version.TryParse(manifest.Version,out offered)||minimum>offered)
                        throw new InvalidDataException("Invalid minimum supported version.");
                }
                var manifestNotice=manifest.Notice;
                // A disallowed link is cleared, but the notice itself is kept.
                if(manifestNotice!=null&&!IsNoticeLinkAllowed(manifestNotice.Link))
                    manifestNotice.Link=null;
                return manifest;
        }
        internal static bool IsNoticeLinkAllowed(string link)
        {
            Uri value;
            // Accepts only absolute https links on the default port, without user info, on the two
            // release hosts. An http link or one on port 8443 fails, and a null link fails
            // TryCreate.
            return Uri.TryCreate(link,UriKind.Absolute,out value)&&
                value.Scheme==Uri.UriSchemeHttps&&value.IsDefaultPort&&
                value.UserInfo.Length==0&&
                (value.Host=="releases.example"||value.Host=="mirror.example");
        }
        /// <summary>
        /// The size must be from 1 byte to 1 GiB, and the digest exactly 64 hex characters.
        /// </summary>
        static bool ValidAsset(long bytes,string digest)
        {return bytes>0&&bytes<=1024L*1024*1024&&Regex.IsMatch(digest,@"\A[A-Fa-f0-9]{64}\z");}
        /// <summary>
        /// A null or wrongly typed result becomes an InvalidDataException.
        /// </summary>
        static T Parse<T>(byte[] data) where T:class
        {
            using(var stream=new MemoryStream(data))
                return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T??
                    throw new InvalidDataException("Unreadable release information.");
        }
    }
}
