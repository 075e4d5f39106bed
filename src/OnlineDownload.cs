/*
 * Downloads a setup package over HTTPS into a new file while checking its size and SHA-256, and
 * can later recheck the saved file. FetchAsync validates the request, then streams the body in 64
 * KiB blocks into a hash and the file while reporting progress. It runs under one 20-minute
 * deadline linked to the caller's token. Verify rereads the file to catch changes made after the
 * download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Oto.OnlineSetup {
internal static class OnlineDownload {
 internal static readonly Uri Origin=new Uri("https://setup.example");
 internal static async Task FetchAsync(HttpClient client,Uri uri,string path,long size,string sha256,Action<long,long> progress,CancellationToken cancellation){
  // Accepts only the fixed origin on port 443 with no user info, query or fragment, a path under
  // the package prefix, a size from 1 byte to 2 GiB, and exactly 64 hex digits; a null hash fails
  // the pattern.
  if(uri.Scheme!="https" || uri.Host!=Origin.Host || uri.Port!=443 || uri.UserInfo.Length!=0 || uri.Query.Length!=0 || uri.Fragment.Length!=0 || !uri.AbsolutePath.StartsWith("/downloads/OBSABEX-OTO-Setup-x64-",StringComparison.Ordinal) || size<=0 || size>2147483648L || !Regex.IsMatch(sha256??"","^[A-Fa-f0-9]{64}$"))throw new InvalidDataException("Alamat atau metadata unduhan tidak valid.");
  if(File.Exists(path))throw new IOException("Lokasi unduhan sudah ada.");
  using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation)){
   deadline.CancelAfter(TimeSpan.FromMinutes(20));
   int attempt=0;
   while(true){
    try{
     using(var response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,deadline.Token).ConfigureAwait(false)){
      // A changed final URI means the handler followed a redirect; the 3xx check below catches one
      // it returned unfollowed.
      if(response.RequestMessage!=null && response.RequestMessage.RequestUri!=uri) throw new InvalidDataException("Redirect tidak diizinkan.");
      if((int)response.StatusCode>=300 && (int)response.StatusCode<400) throw new InvalidDataException("Redirect tidak diizinkan.");
      response.EnsureSuccessStatusCode();
      if(response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value!=size) throw new InvalidDataException("Ukuran unduhan tidak cocok.");
      // Disposing the stream on cancellation ends a read that ignores the token; CreateNew refuses
      // a file created after the earlier existence check.
      using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
      using(var interrupt=deadline.Token.Register(()=>input.Dispose()))
      using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
      using(var hash=SHA256.Create()){
       var buffer=new byte[65536];
       long total=0;
       while(true){
        int readCount=await input.ReadAsync(buffer,0,buffer.Length,deadline.Token).ConfigureAwait(false);
        if(readCount==0)break;
        total+=readCount;
        // Checked before hashing and writing, so no byte past the declared size reaches disk even
        // without Content-Length.
        if(total>size)throw new InvalidDataException("Unduhan melebihi batas.");
        hash.TransformBlock(buffer,0,readCount,null,0);
        await output.WriteAsync(buffer,0,readCount,deadline.Token).ConfigureAwait(false);
        progress(total,size);
       }
       hash.TransformFinalBlock(new byte[0],0,0);
       if(total!=size||!BitConverter.ToString(hash.Hash).Replace("-","").Equals(sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Hash atau ukuran unduhan tidak cocok.");
      }
     }
     cancellation.ThrowIfCancellationRequested();
     break;
    }
    catch(Exception) when(deadline.IsCancellationRequested){throw new OperationCanceledException(deadline.Token);}
    catch(HttpRequestException) when(attempt==0 && !deadline.IsCancellationRequested){
     // Only the first network error is retried: the partial file is deleted so CreateNew can
     // succeed, attempt becomes 1 after 750 ms, and a second error propagates.
     if(File.Exists(path))File.Delete(path);
     await Task.Delay(750,deadline.Token).ConfigureAwait(false);
    }
    attempt++;
   }
  }
 }
 /// <summary>
 /// Rehashes the whole file as it now stands, comparing hex case-insensitively.
 /// </summary>
 internal static void Verify(string path,long size,string expected){
  using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
  using(var hash=SHA256.Create())if(input.Length!=size || !BitConverter.ToString(hash.ComputeHash(input)).Replace("-","").Equals(expected,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Paket berubah setelah unduhan.");
 }
}}
