/*
 * Runs a setup wizard that fetches a signed release manifest, checks its signature and version,
 * then downloads, re-hashes and runs the installer. A --verify-manifest mode checks a local file
 * instead. Program registers an assembly resolver for the embedded OpenPgp library before anything
 * reaches ReleaseSignature. Wizard's RunAsync runs twice per install: first it fetches and
 * verifies the manifest into package, then, on the next button press, it installs that package.
 * Any failure resets package, appends to setup.log and shows the chain of exception messages.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Ellerio.ReleaseTrust;
namespace CaldaRa
{
    internal static class Program
    {
        [STAThread]static int Main(string[] args)
        {
            // Resolves only the BouncyCastle assembly, loading it from the embedded
            // Ellerio.OpenPgp resource; every other name gets null, so normal resolution applies.
            // It must be registered before the first call into ReleaseSignature, whose methods use
            // the OpenPgp types.
            AppDomain.CurrentDomain.AssemblyResolve+=(_,e)=>
                new AssemblyName(e.Name).Name=="BouncyCastle.Cryptography"?
                    Assembly.Load(ReadEmbedded("Ellerio.OpenPgp")):null;
            // Command-line check with no window: exit code 0 when the file verifies, 1 on any
            // exception.
            if(args.Length==2&&args[0]=="--verify-manifest")
            {
                try{ReleaseSignature.Verify(File.ReadAllBytes(args[1]));return 0;}
                catch(Exception){return 1;}
            }
            // Otherwise the process exit code is the WPF application's, with Wizard as its main
            // window.
            return new Application().Run(new Wizard());
        }
        /// <summary>
        /// Copies a named manifest resource of this assembly into a byte array.
        /// </summary>
        static byte[] ReadEmbedded(string name)
        {
            using(var stream=typeof(Program).Assembly.GetManifestResourceStream(name))
            using(var output=new MemoryStream())
            {stream.CopyTo(output);return output.ToArray();}
        }
    }
    public partial class Wizard:System.Windows.Window
    {
        static readonly string LogPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Ellerio","Setup","setup.log");
        /// <summary>
        /// The exception LogFailure last wrote successfully; RunAsync compares against it so an
        /// exception already logged by the mirror callback is not written twice.
        /// </summary>
        private Exception loggedException;
        /// <summary>
        /// URL of the request in progress or the last one that failed, used as the log context when
        /// RunAsync logs an error itself.
        /// </summary>
        string currentUrl=ReleaseSignature.Feed+"stable.signed.json";
        /// <summary>
        /// Cancelled when the window closes, which aborts any fetch or download still running.
        /// </summary>
        readonly System.Threading.CancellationTokenSource closing=new System.Threading.CancellationTokenSource();
        /// <summary>
        /// When this is null, the next RunAsync checks the feed; when it holds a verified manifest,
        /// the next run installs it.
        /// </summary>
        ReleaseManifest package;
        public Wizard()
        {
            // Tls12 is added only when a specific protocol set is already configured; the default
            // value is left as is so the operating system keeps choosing.
            var protocol=System.Net.ServicePointManager.SecurityProtocol;
            if(protocol!=default) System.Net.ServicePointManager.SecurityProtocol=protocol|
                System.Net.SecurityProtocolType.Tls12;
            InitializeComponent();
            // The first feed check starts as soon as the window has loaded.
            Loaded+=async(_,__)=>await RunAsync();Closed+=(_,__)=>closing.Cancel();
        }
        /// <summary>
        /// Each invocation re-enters the same two-step flow in RunAsync.
        /// </summary>
        async void Act(object sender,RoutedEventArgs e){await RunAsync();}
        async System.Threading.Tasks.Task RunAsync()
        {
            // The button stays disabled until the finally block, so two runs never overlap.
            Action.IsEnabled=false;loggedException=null;
            try
            {
                if(package==null)
                {
                    currentUrl=ReleaseSignature.Feed+"stable.signed.json";
                    ReleaseManifest verified=null;
                    await ReleaseSignature.FetchBytesAsync("stable.signed.json",closing.Token,
                        LogFailure,bytes=>
                        {
                            // Runs inside the fetch attempt, so a bad signature or a downgrade
                            // fails that attempt; InvalidDataException is not transient, so
                            // WithMirrorAsync rethrows it without retrying or trying the mirror.
                            var offered=ReleaseSignature.Verify(bytes);
                            var current=typeof(Wizard).Assembly.GetName().Version;
                            if(Version.Parse(offered.Version)<
                                new Version(current.Major,current.Minor,current.Build))
                                throw new InvalidDataException(
                                    "The server offered an older release.");
                            verified=offered;
                        });
                    package=verified??
                        throw new InvalidDataException("Release verification did not complete.");
                    // Size is shown in mebibytes, rounded: 52,428,800 bytes gives 50 MB.
                    Status.Text=string.Format("Version {0}   ·   Windows x64   ·   {1:F0} MB",
                        package.Version,package.Bytes/1024.0/1024.0);
                    Action.Content="Install Ellerio Tweaker";
                }
                else
                {
                    await InstallAsync(package);
                    Close();
                }
            }
            catch(OperationCanceledException) when (closing.IsCancellationRequested){}
            catch(Exception error)when (!(error is OutOfMemoryException))
            {
                package=null;
                // package was cleared above, so the next press fetches and verifies the manifest
                // again, even after an install failure. WithMirrorAsync rethrows the same
                // exception instance its callback already logged, so only exceptions it did not
                // log are written here.
                if(error!=loggedException) LogFailure(currentUrl,error);
                var failures=new System.Collections.Generic.List<string>();
                // Collects messages from the outermost exception first, then each inner exception
                // in turn.
                for(Exception item=error;item!=null;item=item.InnerException)
                    failures.Add(item.Message);
                Status.Text="Setup could not finish.\n"+string.Join("\n",failures.ToArray())+
                    "\n\nLog: "+LogPath;
                Action.Content="Check again";Progress.Value=0;
            }
            finally{Action.IsEnabled=true;}
        }

        void LogFailure(string url,Exception error)
        {
            // Recording the URL lets a later log entry by RunAsync name the last endpoint tried.
            currentUrl=url;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // Each entry holds a round-trip timestamp, the OS version and the URL, then the
                // full exception text and a blank line.
                File.AppendAllText(LogPath,string.Format("{0:O} | {1} | {2}\r\n{3}\r\n\r\n",
                    DateTimeOffset.Now,Environment.OSVersion,url,error));
                // Set only after a successful write, so if logging fails, RunAsync tries the same
                // exception again. IO and access errors are swallowed so logging never replaces
                // the real error.
                loggedException=error;
            }
            catch(IOException){}
            catch(UnauthorizedAccessException){}
        }
        async System.Threading.Tasks.Task InstallAsync(ReleaseManifest release)
        {
            // A fresh random name for each install keeps runs from reusing a file.
            var path=Path.Combine(Path.GetTempPath(),"Ellerio-"+Guid.NewGuid().ToString("N")+".exe");
            var token=closing.Token;
            try
            {
                Status.Text="Downloading Ellerio Tweaker…";
                var releaseName="Ellerio-"+release.Version+"-Setup.exe";
                currentUrl=ReleaseSignature.Feed+releaseName;
                // Progress<int> is created on the UI thread, so reports from the download's
                // background continuations are posted back to it.
                IProgress<int> progress=new Progress<int>(value=>Progress.Value=value);
                await ReleaseSignature.DownloadAsync(releaseName,path,release.Bytes,release.Sha256,
                    progress.Report,token,LogFailure);
                Status.Text="Verifying the installer…";
                // The file is reopened with FileShare.Read and held open through the installer
                // run, so no writer can change it between this check and the launch; length and
                // hash are checked again on this handle.
                using(var locked=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                {
                    if(locked.Length!=release.Bytes)throw new InvalidDataException("Unexpected download size.");
                    using(var sha=System.Security.Cryptography.SHA256.Create())
                    {
                    if(!(await System.Threading.Tasks.Task.Run(()=>BitConverter.ToString(sha.ComputeHash(locked)).Replace("-","")))
                        .Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Download verification failed.");
                    // Last cancellation point: once the installer starts, it is awaited to the
                    // end.
                    token.ThrowIfCancellationRequested();
                    Status.Text="Installing Ellerio Tweaker…";
                    using(var installer=System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=false}))
                    {
                        await System.Threading.Tasks.Task.Run(()=>installer.WaitForExit());
                        // Any nonzero exit counts as a failure and reaches RunAsync's error
                        // display.
                        if(installer.ExitCode!=0)throw new IOException("Installation did not complete.");
                    }
                    }
                }
            }
            finally{try{File.Delete(path);}catch(IOException){}}
        }
    }
}
