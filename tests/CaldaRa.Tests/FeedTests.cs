/*
 * Exercises the release download path in ReleaseSignature against a running release server. Serve
 * writes bytes into the server's downloads/tweaker folder under Releases.Root, and each test then
 * fetches them by file name. The tests cover fetching and verifying the signed envelope, a checked
 * setup download with progress reports, early failure on a size or hash mismatch or a missing
 * file, and falling back from Feed to Mirror after network errors. The Sha256 helper gives the
 * upper-case, dash-free hex that DownloadAsync takes as the expected hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Ellerio.ReleaseTrust;
using Xunit;

namespace CaldaRa.Tests
{
    /// <summary>
    /// Runs against the release server stand-in (stubs/release-server/start.sh), which serves
    /// these files as both Feed and Mirror.
    /// </summary>
    public class FeedTests
    {
        /// <summary>
        /// Overwrites any file of the same name and returns the name, so callers can pass it
        /// straight to the fetch methods.
        /// </summary>
        static string Serve(string name,byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(Releases.Root,"stubs","release-server","www","downloads","tweaker",name),bytes);
            return name;
        }
        [Fact]
        public async Task FetchesAndVerifiesTheEnvelope()
        {
            var envelope=Releases.Sign(Releases.Manifest);
            Serve("stable.signed.json",envelope);
            // The fetched envelope must match the served bytes exactly; the second fetch passes
            // Verify as its check callback, so a bad signature fails the test through the
            // exception it throws.
            Assert.Equal(envelope,await ReleaseSignature.FetchEnvelopeAsync(CancellationToken.None));
            await ReleaseSignature.FetchBytesAsync("stable.signed.json",CancellationToken.None,null,
                bytes=>ReleaseSignature.Verify(bytes));
        }
        [Fact]
        public async Task DownloadsTheSetupWithProgress()
        {
            // The 200 KiB are random, so a matching hash can only come from the file that was
            // actually served.
            var setup=new byte[200*1024];new Random().NextBytes(setup);
            // A GUID in the name keeps repeated or parallel runs from reading each other's files.
            var name=Serve("Ellerio-"+Guid.NewGuid().ToString("N")+"-Setup.exe",setup);
            var path=Path.GetTempFileName();var progress=new List<int>();
            await ReleaseSignature.DownloadAsync(name,path,setup.Length,Sha256(setup),progress.Add,CancellationToken.None);
            Assert.Equal(Sha256(setup),Sha256(File.ReadAllBytes(path)));
            // Only the last report is checked: progress must end at 100.
            Assert.Equal(100,progress[progress.Count-1]);
            File.Delete(path);
        }
        [Fact]
        public async Task FailsAtOnceOnBadDataAndMissingFiles()
        {
            var setup=new byte[1000];
            var name=Serve("Ellerio-"+Guid.NewGuid().ToString("N")+"-Setup.exe",setup);
            var path=Path.GetTempFileName();
            // The expected size is 999 but 1000 bytes are served, so the size check fails before
            // any hashing.
            Assert.Equal("Unexpected download size.",(await Assert.ThrowsAsync<InvalidDataException>(()=>
                ReleaseSignature.DownloadAsync(name,path,999,Sha256(setup),_=>{},CancellationToken.None))).Message);
            // The size is right this time, but the expected hash is that of a single zero byte.
            Assert.Equal("Download verification failed (SHA-256).",(await Assert.ThrowsAsync<InvalidDataException>(()=>
                ReleaseSignature.DownloadAsync(name,path,1000,Sha256(new byte[1]),_=>{},CancellationToken.None))).Message);
            File.Delete(path);
            var failures=new List<string>();
            // A missing file must report its Feed URL exactly once, with no retry; ThrowsAnyAsync
            // also accepts subclasses of IOException.
            await Assert.ThrowsAnyAsync<IOException>(()=>ReleaseSignature.FetchBytesAsync("missing.json",
                CancellationToken.None,(url,_)=>failures.Add(url)));
            Assert.Equal(new[]{ReleaseSignature.Feed+"missing.json"},failures);
            failures.Clear();
            // When the check callback throws, the same InvalidDataException reaches the caller,
            // and only the Feed URL is reported, with no mirror attempt.
            await Assert.ThrowsAsync<InvalidDataException>(()=>ReleaseSignature.FetchBytesAsync(name,
                CancellationToken.None,(url,_)=>failures.Add(url),_=>{throw new InvalidDataException("older");}));
            Assert.Equal(new[]{ReleaseSignature.Feed+name},failures);
        }
        [Fact]
        public async Task MovesToTheMirrorAfterThreeNetworkFailures()
        {
            var urls=new List<string>();
            var result=await ReleaseSignature.WithMirrorAsync("stable.signed.json",(url,_)=>
            {
                urls.Add(url);
                // Every Feed request fails like an unreachable host, so the call must try Feed
                // three times, then Mirror, and return the Mirror call's result.
                if(url.StartsWith(ReleaseSignature.Feed))throw new HttpRequestException("unreachable");
                return Task.FromResult(true);
            },CancellationToken.None);
            Assert.True(result);
            // Removing the file name leaves only the base URLs, so the comparison checks the order
            // of hosts.
            Assert.Equal(new[]{ReleaseSignature.Feed,ReleaseSignature.Feed,ReleaseSignature.Feed,ReleaseSignature.Mirror},
                urls.ConvertAll(url=>url.Replace("stable.signed.json","")));
        }
        static string Sha256(byte[] bytes)
        {using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
    }
}
