/*
 * Holds the release fields read from the signed manifest JSON, plus an optional notice.
 * ReleaseSignature.ParseManifest validates these fields, and the wizard uses Version, Bytes and
 * Sha256 to download and check the installer.
 */
namespace Ellerio.ReleaseTrust
{
    public sealed class ReleaseManifest
    {
        public long Bytes{get;set;}
        public long PackageBytes{get;set;}
        public string FeedSha256{get;set;}
        public string MinimumVersion{get;set;}
        public ReleaseNotice Notice{get;set;}
        public string Version{get;set;}="";
        public string Sha256{get;set;}="";
        public string PackageSha256{get;set;}="";
        public string Product{get;set;}="";
        public string Channel{get;set;}="";
    }
    public sealed class ReleaseNotice
    {
        public string Link{get;set;}
        public string Title{get;set;}="";
        public string Text{get;set;}="";
    }
}
