/*
 * Downloads the full offline installer into a new per-user temporary folder, checks it against a
 * fixed size and SHA-256 hash, then runs it and waits for it to exit. OnlineInfo holds the
 * download target. OnlineWindow owns the busy and canCancel flags that its button and closing
 * handlers read. DownloadAsync runs the steps in order: platform check, folder creation, space
 * check, fetch, two verifications, launch. Every status message and progress value goes through
 * State, so it has to run on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Oto.OnlineSetup
{
    static class OnlineInfo
    {
        internal const string ProductVersion = "0.3.0";
        internal const string Url = "https://setup.example/downloads/OBSABEX-OTO-Setup-x64-20261014-002535-877d8390.exe";
        internal const string Sha256 = "B29BA2F3905BCDFDEBBF51325D9977327C54CCFBBB4C1DC1929CD0CD4943227A";
        /// <summary>
        /// Expected length in bytes of the downloaded file. It is passed to FetchAsync and Verify
        /// and is also used for the size shown to the user and for the free-space check.
        /// </summary>
        internal const long Size = 300393984;
        /// <summary>
        /// Used only in the free-space check in DownloadAsync.
        /// </summary>
        internal const long ExpandedBytes = 674762485;
    }
    internal sealed class OnlineWindow : Form
    {
        readonly Label status = new Label{AutoSize=true,MaximumSize=new Size(590,0),UseMnemonic=false,Text="Internet diperlukan untuk mengunduh installer lengkap."};
        readonly ProgressBar progress = new ProgressBar{Dock=DockStyle.Top,Height=24};
        readonly Button primary = new Button{AutoSize=true,Text="Unduh dan lanjutkan"};
        readonly Button cancel = new Button{AutoSize=true,Text="Tutup"};
        /// <summary>
        /// A new source is made for each download, and the previous one is disposed first. The last
        /// one is disposed when the form closes.
        /// </summary>
        CancellationTokenSource cancellation;
        /// <summary>
        /// busy stays true from just before the fetch until the finally block. canCancel is cleared
        /// as soon as the wizard starts, because from then on cancelling belongs to the wizard.
        /// </summary>
        bool busy,canCancel;
        internal OnlineWindow(bool audit=false)
        {
            Text="OBSABEX OTO · Installer online";Font=new Font("Segoe UI",10F);AutoScaleMode=AutoScaleMode.Dpi;Icon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            // Each dimension is clamped to the primary screen's working area, so a small screen
            // gets a smaller window instead of one that overflows.
            StartPosition=FormStartPosition.CenterScreen;var area=Screen.PrimaryScreen.WorkingArea;Size=new Size(Math.Min(680,area.Width),Math.Min(520,area.Height));MinimumSize=new Size(Math.Min(360,area.Width),Math.Min(320,area.Height));
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20)};
            var title=new Label{AutoSize=true,Text="OBSABEX OTO",Font=new Font("Segoe UI",20F,FontStyle.Bold)};
            // The size is shown in MiB with one decimal, so 300393984 / 1048576 displays as 286.5.
            var detail=new Label{AutoSize=true,MaximumSize=new Size(590,0),UseMnemonic=false,Text="Versi "+OnlineInfo.ProductVersion+" · Pengembangan\nUnduhan lengkap: "+(OnlineInfo.Size/1048576.0).ToString("N1")+" MB\nRuntime disertakan. Tidak memasang .NET 10 global.\n\nSesudah unduhan diverifikasi, wizard offline membuka pilihan pemasangan. Dokumen, pengaturan dan versi sebelumnya tetap disimpan.\n\nPaket pengembangan belum ditandatangani. Hash memeriksa integritas, bukan identitas penerbit."};
            panel.Controls.Add(title);panel.Controls.Add(detail);
            var bottom=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,Padding=new Padding(16),FlowDirection=FlowDirection.TopDown,WrapContents=false};
            var actions=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.LeftToRight,WrapContents=true};
            actions.Controls.Add(cancel);actions.Controls.Add(primary);bottom.Controls.Add(status);bottom.Controls.Add(progress);bottom.Controls.Add(actions);Controls.Add(panel);Controls.Add(bottom);
            // Wrapping labels, the progress bar and the button row follow the client width less
            // 48, but never go below 180. A 600-pixel client area gives 552.
            Resize+=delegate{ int width=Math.Max(180,ClientSize.Width-48); detail.MaximumSize=status.MaximumSize=new Size(width,0); progress.Width=width; actions.MaximumSize=new Size(width,0); };
            // In audit mode the primary button does nothing, so the window can be shown without
            // downloading.
            primary.Click+=async delegate{ if(!audit)await DownloadAsync(); };
            cancel.Click+=delegate{ if(busy){if(canCancel)cancellation.Cancel();}else Close(); };
            // While busy, the window refuses to close. Before the wizard starts, a close attempt
            // cancels the download instead.
            FormClosing+=delegate(object _,FormClosingEventArgs e){if(busy){e.Cancel=true;if(canCancel)cancellation.Cancel();}};
            FormClosed+=delegate{cancellation?.Dispose();};AcceptButton=primary;CancelButton=cancel;
            primary.AccessibleName="Unduh installer lengkap dan lanjutkan";cancel.AccessibleName="Batalkan atau tutup";
        }
        async Task DownloadAsync()
        {
            // Guards against a second run through AcceptButton while one is already in progress.
            if(busy)return;
            if(!OnlinePlatform.Supported()){State("Memerlukan Windows 10 versi 2004+ atau Windows 11 x64.",0);return;}
            // A random name makes a new, empty folder for each attempt.
            string folder=Path.Combine(Path.GetTempPath(),"OTO-OnlineSetup-"+Guid.NewGuid().ToString("N"));
            try
            {
                // The ancestors are checked for reparse points before creation. The ACL drops
                // inherited rules and grants full control, inherited by files and subfolders, only
                // to the current user.
                NoLinks(folder);var security=new DirectorySecurity();security.SetAccessRuleProtection(true,false);
                security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                // Requires twice the download size, plus the expanded size, plus 256 MiB. With the
                // current values that is 1543985909 bytes. A shortfall surfaces as the generic
                // failure message.
                Directory.CreateDirectory(folder,security);var drive=new DriveInfo(Path.GetPathRoot(folder));if(drive.AvailableFreeSpace<OnlineInfo.Size*2+OnlineInfo.ExpandedBytes+(256L<<20))throw new IOException("space");
                busy=canCancel=true;primary.Enabled=false;cancel.Text="Batalkan";cancellation?.Dispose();cancellation=new CancellationTokenSource();
                // Progress<T> raises its callback on the UI thread that created it. A report of
                // 150196992 of 300393984 sets the bar to 50.
                var reports=new Progress<Tuple<long,long>>(delegate(Tuple<long,long> value){State("Mengunduh "+value.Item1.ToString("N0")+" / "+value.Item2.ToString("N0")+" byte",(int)(value.Item1*100/value.Item2));});
                string path=Path.Combine(folder,"OfflineSetup.exe");
                // This setting affects the whole process, not just this client.
                ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
                // The handler does not follow redirects or keep cookies. The client timeout is
                // infinite, so only the token ends a slow download.
                using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,CheckCertificateRevocationList=true})
                using(var client=new HttpClient(handler){Timeout=Timeout.InfiniteTimeSpan})
                {
                    await OnlineDownload.FetchAsync(client,new Uri(OnlineInfo.Url),path,OnlineInfo.Size,OnlineInfo.Sha256,delegate(long done,long total){((IProgress<Tuple<long,long>>)reports).Report(Tuple.Create(done,total));},cancellation.Token);
                }
                // The token is checked after verification so that a cancel pressed during hashing
                // is still honoured.
                State("Memverifikasi installer…",100);OnlineDownload.Verify(path,OnlineInfo.Size,OnlineInfo.Sha256);cancellation.Token.ThrowIfCancellationRequested();
                // The hash is checked again while this handle is held. FileShare.Read lets readers
                // open the file but refuses writers until the wizard exits.
                using(FileStream hold=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
                {
                    OnlineDownload.Verify(path,OnlineInfo.Size,OnlineInfo.Sha256);
                    canCancel=false;cancel.Enabled=false;State("Wizard pemasangan terbuka. Lanjutkan atau batalkan di wizard tersebut.",100);
                    using(Process child=Process.Start(new ProcessStartInfo(path){UseShellExecute=false,WorkingDirectory=folder}))
                    {
                        if(child==null)throw new IOException("start");
                        // Waiting on a pool thread keeps the window responsive, which matters
                        // because it cannot close during this wait.
                        await Task.Run(delegate{child.WaitForExit();});
                        // A non-zero exit code from the wizard is reported as a failure.
                        if(child.ExitCode!=0)throw new IOException("installer");
                    }
                }
                State("Wizard selesai. Gunakan shortcut OTO setelah pemasangan berhasil.",100);
            }
            catch(OperationCanceledException)
            {
                State("Unduhan dibatalkan. Aplikasi yang terpasang tetap tersedia.",0);
            }
            catch(Exception)
            {
                State("Belum berhasil. Periksa internet, ruang kosong, dan paket. Aplikasi yang terpasang tetap tersedia sebelum wizard mengaktifkan versi baru.",0);
            }
            finally
            {
                // Restores idle state on every path, including cancellation and errors.
                busy=canCancel=false;primary.Enabled=cancel.Enabled=true;cancel.Text="Tutup";
            }
        }

        static void NoLinks(string path)
        {
            // Walks from the full path up to the root, where GetDirectoryName returns null. Any
            // existing component that is a reparse point aborts the operation.
            for(string probe=Path.GetFullPath(path);probe!=null;probe=Path.GetDirectoryName(probe))
                if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)
                    throw new InvalidDataException("link");
        }
        /// <summary>
        /// ProgressBar.Value throws outside its Minimum to Maximum range, which defaults to 0 to
        /// 100, so percent must stay in that range.
        /// </summary>
        internal void State(string text,int percent){status.Text=text;progress.Value=percent;}
    }
}
