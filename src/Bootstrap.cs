/*
 * Installs, updates and uninstalls a per-user application from a signed release manifest, either
 * through the setup window or through command-line switches. Main resolves the install root and
 * then does one of three things: it runs cleanup, it hands off to a setup copy shipped inside the
 * current version, or it opens the form, which calls Install when the button is pressed or
 * automatically on Shown. InstallFiles runs on a worker thread. It downloads and RSA-verifies the
 * manifest, rebuilds each listed file from content-addressed chunks in a staging folder, moves
 * that folder under versions, and then updates current.txt, shortcuts and the uninstall entry.
 * Download tries each release site in turn, and after a timeout switches to ranged 8192-byte
 * pieces. Root, Args and SmallTransfers are static state shared by all of these.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
[assembly: System.Reflection.AssemblyTitle("EMEVRA")]
[assembly: System.Reflection.AssemblyProduct("EMEVRA")]
[assembly: System.Reflection.AssemblyCopyright("EMEVRA")]
[assembly: System.Reflection.AssemblyFileVersion("1.2.0.0")]

class Bootstrap : Form
{
 /// <summary>
 /// Relative names are appended to these bases by plain concatenation, so each base needs its
 /// trailing slash. The environment variable replaces the whole list with space-separated entries.
 /// ReadPiece addresses elements 0, 1 and 2 directly.
 /// </summary>
 static readonly string[] ReleaseSites = Environment.GetEnvironmentVariable("MEDUSA_RELEASE_SITES") != null ? Environment.GetEnvironmentVariable("MEDUSA_RELEASE_SITES").Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries) : new[] {"https://updates.example/launcher/", "https://releases-mirror.example/", "https://mirror.example/launcher/"};
 /// <summary>
 /// Default install root. ResolveRoot and Install may replace it, and Pointer, Starter, versions
 /// and the caches are all derived from it at the moment they are used.
 /// </summary>
 static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Medusa");
 /// <summary>
 /// XML RSA public key that Manifest uses to verify the channel signature. An environment variable
 /// can supply a different key.
 /// </summary>
 static readonly string PublicKey = Environment.GetEnvironmentVariable("MEDUSA_RELEASE_KEY") ?? "<RSAKeyValue><Modulus>yndhcMijCRso+4NomvZ9gN9xYBY1YsrxXVAcQg35nUkCeGc5sRZac7smRRk3R6Yf1wZtxjbY9VY9Infb/8j+MSjQK2H5Oju20VAtcYKrcXa+SmzWpqHdLJAsarqQjUBUZPpUque1eKvwUbpu3fC/0IaK+sSKDuqLduk8rCxYFheb2QQa3A4ep0AxQ4dz70DtwKfLQBsC5YqE8TESmT18pnqpLyhzNaX5lgEzdt9jZsVQ3BqvW+l+ZfM00V5yPCZdP+PQyuJ3StrxN4HbCTOKOS0d4/NLVNXatWz5eebNHmvZib92Slry2zSEGJiD3DOnAXJxtDGqYxqBV5NhLfYCGSLBr7vldTLzyKgoSEr6H/xc5/l0HyspVhEynnwwvJcEOggVkyFiLyZvYpse9q6rAKUY7WIKwUxVpaI7/7bEJOFS/wT4UFVXg+fVT6D/02mF5IZQZpieQ3Tx0YQiClAoOWdNIIIptyURzvmQF9Yun9z2BjhGBj3vCmOSswzUwBZh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// Set by the constructor to post status text to the UI thread. It is static so download helpers
 /// on worker threads can report without a form reference, and it is null-checked before each use.
 /// </summary>
 static Action<string> TransferStatus;
 /// <summary>
 /// Once set after a request timeout, every later Download call in this process goes straight to
 /// DownloadPieces. Nothing resets it.
 /// </summary>
 static bool SmallTransfers;
 /// <summary>
 /// Command-line arguments saved by Main so that static helpers such as Automatic and
 /// WaitForLauncher can read them.
 /// </summary>
 static string[] Args;
 TextBox installPath; Button browse; Label status; Button action; ProgressBar progress;
 /// <summary>
 /// working blocks closing while an install runs. ready makes the button launch target instead of
 /// installing. uninstallMode makes the button only close the window.
 /// </summary>
 bool working, ready, uninstallMode; string target;
 /// <summary>
 /// True when any automation switch is present. Such runs hide the path picker, and Install then
 /// skips validating a user-chosen folder.
 /// </summary>
 static bool Automatic { get { return Array.IndexOf(Args, "--check") >= 0 || Array.IndexOf(Args, "--update") >= 0 || Array.IndexOf(Args, "--uninstall") >= 0 || Array.IndexOf(Args, "--cleanup") >= 0; } }
 /// <summary>
 /// Finds an existing install. It first looks for the nearest ancestor of the executable's folder
 /// that holds both current.txt and a versions folder. Otherwise it uses the InstallLocation in the
 /// per-user uninstall key, if that path is rooted and contains current.txt. If neither matches,
 /// Root keeps its default.
 /// </summary>
 static void ResolveRoot()
 {
  // Walking upward lets a setup copy stored under versions/<digest>/_internal/assets find the
  // install root several levels above it.
  for (DirectoryInfo dir = new DirectoryInfo(Path.GetDirectoryName(Application.ExecutablePath)); dir != null; dir = dir.Parent)
   if (File.Exists(Path.Combine(dir.FullName, "current.txt")) && Directory.Exists(Path.Combine(dir.FullName, "versions"))) { Root = dir.FullName; return; }
  using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Medusa"))
  {
   string location = key == null ? null : key.GetValue("InstallLocation") as string;
   if (!string.IsNullOrWhiteSpace(location) && Path.IsPathRooted(location) && File.Exists(Path.Combine(location, "current.txt"))) Root = Path.GetFullPath(location);
  }
 }
 [STAThread]
 static void Main(string[] args)
 {
  // Cleanup runs before the mutex and the form exist, so the uninstall helper never shows the
  // setup window.
  Args = args; ResolveRoot(); if (Array.IndexOf(args, "--cleanup") >= 0) { Cleanup(); return; }
  // When run as the root Starter copy without --delegated, control passes to the setup program
  // shipped in the current version. The --delegated switch stops that child from handing off
  // again.
  if (Array.IndexOf(args, "--delegated") < 0 && string.Equals(Application.ExecutablePath, Starter, StringComparison.OrdinalIgnoreCase))
  {
   string cur = Current(); string embedded = cur == null ? null : Path.Combine(cur, "_internal", "assets", "MedusaSetup.exe");
   // Only --uninstall is forwarded, and any other run becomes --check. If no embedded setup
   // exists, execution falls through and this copy does the work itself.
   if (embedded != null && File.Exists(embedded)) { string mode = "--delegated " + (Array.IndexOf(args, "--uninstall") >= 0 ? "--uninstall" : "--check"); Process.Start(new ProcessStartInfo(embedded, mode) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(embedded) }); return; }
  }
  // Forces TLS 1.2 for every HttpWebRequest the download helpers create later.
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
  // A per-session named mutex allows one installer window at a time. A second instance shows a
  // message and exits. The mutex is held until Application.Run returns.
  bool first; using (new Mutex(true, @"Local\MedusaInstaller", out first)) { if (!first) { MessageBox.Show("Установка или обновление EMEVRA уже выполняется.", "EMEVRA"); return; } Application.Run(new Bootstrap()); }
 }
 /// <summary>
 /// Builds the fixed-size window and wires its events. Shown starts an uninstall or an automatic
 /// install. The button installs, launches or closes depending on state. Closing is refused while
 /// working.
 /// </summary>
 Bootstrap()
 {
  Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); Text = "EMEVRA"; ClientSize = new System.Drawing.Size(580,405); MinimumSize = MaximumSize = Size; StartPosition = FormStartPosition.CenterScreen;
  BackColor = System.Drawing.Color.FromArgb(12,12,12); ForeColor = System.Drawing.Color.White; Font = new System.Drawing.Font("Segoe UI", 11F); MaximizeBox = false;
  Label title = new Label { Text="E M E V R A", Font=new System.Drawing.Font("Segoe UI",25F,System.Drawing.FontStyle.Bold), AutoSize=true, Location=new System.Drawing.Point(32,28) }; Controls.Add(title);
  status = new Label { Text="Установи помощника. Актуальная версия загрузится с updates.example.\n\nУстановка для текущего пользователя Windows.", Location=new System.Drawing.Point(34,100), Size=new System.Drawing.Size(510,105) }; Controls.Add(status);
  // BeginInvoke marshals the update to the UI thread because the download code calls this from
  // pool threads.
  TransferStatus = delegate(string message) { BeginInvoke(new Action(delegate { status.Text = message; })); };
  progress = new ProgressBar { Location=new System.Drawing.Point(34,215), Size=new System.Drawing.Size(510,6), Style=ProgressBarStyle.Continuous }; Controls.Add(progress);
  action = new Button { Text="Установить", Location=new System.Drawing.Point(34,245), Size=new System.Drawing.Size(510,44), FlatStyle=FlatStyle.Flat, BackColor=System.Drawing.Color.White, ForeColor=System.Drawing.Color.Black };
  Controls.Add(action);
  installPath = new TextBox { Text=Root, Location=new System.Drawing.Point(34,228), Size=new System.Drawing.Size(395,28), Visible=!Automatic }; Controls.Add(installPath);
  browse = new Button { Text="Обзор…", Location=new System.Drawing.Point(437,225), Size=new System.Drawing.Size(107,32), Visible=!Automatic }; Controls.Add(browse);
  // A fixed subfolder name is always appended to the chosen folder, so picking a drive root or a
  // crowded folder still yields a dedicated directory.
  browse.Click += delegate {
   using (var dialog = new FolderBrowserDialog { Description="Выбери папку. В ней будет создана папка EMEVRA.", SelectedPath=Path.GetDirectoryName(Root) })
    if (dialog.ShowDialog(this) == DialogResult.OK) installPath.Text = Path.Combine(dialog.SelectedPath, "EMEVRA");
  };
  // Overrides the initial button position, placing the button below the path row.
  action.Location = new System.Drawing.Point(34,305);
  // Button states: after uninstall it closes, after a finished install it starts target and
  // closes, and otherwise it installs. Exceptions that escape are shown in a message box.
  action.Click += async delegate
  {
   try
   {
    if (uninstallMode) { Close(); return; }
    if (ready) { Launch(target); Close(); return; }
    await Install();
   }
   catch (Exception e) { MessageBox.Show(e.Message, "EMEVRA"); }
  };
  // Cancelling the close while working keeps the window and process alive until InstallFiles
  // finishes.
  FormClosing += delegate(object s, FormClosingEventArgs e) { if (working) { e.Cancel = true; status.Text = "Дождись завершения текущей операции. Скачанные файлы сохранятся."; } };
  // Automatic work starts only once the form is shown, so the BeginInvoke status updates have a
  // window handle.
  Shown += async delegate
  {
   if (Array.IndexOf(Args, "--uninstall") >= 0) { Uninstall(); return; }
   // Running as the root Starter also triggers an install, so shortcuts check for updates before
   // launching.
   if (Array.IndexOf(Args, "--check") >= 0 || Array.IndexOf(Args, "--update") >= 0 || string.Equals(Application.ExecutablePath, Starter, StringComparison.OrdinalIgnoreCase)) await Install();
  };
 }
 /// <summary>
 /// Clamps percent to 0..100, the range ProgressBar accepts. Install's formula 3 +
 /// done*93/files.Length already stays between 3 and 96.
 /// </summary>
 void Report(string text, int percent) { BeginInvoke(new Action(delegate { status.Text = text; progress.Value = Math.Max(0,Math.Min(100,percent)); })); }
 /// <summary>
 /// Appends a line stamped with a UTC ISO-8601 time to update.log under local app data. Any failure
 /// is swallowed so logging never stops an install.
 /// </summary>
 static void LogUpdate(string message)
 {
  try { string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Medusa", "logs"); Directory.CreateDirectory(log); File.AppendAllText(Path.Combine(log, "update.log"), DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); }
  catch {}
 }
 /// <summary>
 /// Pointer and Starter are recomputed from Root on every access, so they follow Install's change
 /// of Root.
 /// </summary>
 static string Pointer { get { return Path.Combine(Root, "current.txt"); } }
 static string Starter { get { return Path.Combine(Root, "Medusa.exe"); } }
 /// <summary>
 /// Returns lowercase SHA-256 hex with no separators, 64 characters long. This is the form that Hex
 /// accepts and that the manifest digests are compared against.
 /// </summary>
 static string Hash(byte[] data) { using (var s=SHA256.Create()) return BitConverter.ToString(s.ComputeHash(data)).Replace("-","").ToLowerInvariant(); }
 static string FileHash(string path) { using (var s=SHA256.Create()) using (var f=File.OpenRead(path)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-","").ToLowerInvariant(); }
 /// <summary>
 /// Accepts exactly 64 lowercase hex digits. Uppercase is rejected, so digests must match Hash
 /// output character for character.
 /// </summary>
 static bool Hex(string s) { if (s == null || s.Length != 64) return false; foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false; return true; }
 /// <summary>
 /// Returns the first complete body, trying the sites in order. A WebException or IOException moves
 /// on to the next site, but a timeout switches permanently to DownloadPieces. If every site fails,
 /// an IOException wraps the last error.
 /// </summary>
 static byte[] Download(string relative, int maximum)
 {
  if (SmallTransfers) return DownloadPieces(relative, maximum);
  Exception last = null;
  for (int i = 0; i < ReleaseSites.Length; i++)
  {
   string site = ReleaseSites[i];
   string host = new Uri(site).Host;
   string stage = relative == "channel.json" ? "Получение списка обновлений" : "Загрузка файлов обновления";
   if (TransferStatus != null) TransferStatus(stage + "…\nСервер " + (i + 1) + " из " + ReleaseSites.Length + ": " + host);
   LogUpdate(stage + " server=" + host + " file=" + relative);
   // Error responses are closed so their connections are released before the next site is tried.
   try { return DownloadFrom(site + relative, maximum); }
   catch (WebException e) { last = e; LogUpdate("Network " + host + " " + e.Status + " " + e.Message); if (e.Response != null) e.Response.Close(); if (e.Status == WebExceptionStatus.Timeout) { SmallTransfers = true; return DownloadPieces(relative, maximum); } }
   catch (IOException e) { last = e; LogUpdate("Transfer " + host + " " + e.Message); }
  }
  throw new IOException("Серверы загрузки не ответили или передача прервалась. Нажми «Повторить».\nУже загруженные блоки сохранены. Журнал: %LOCALAPPDATA%/Medusa/logs/update.log", last);
 }
 /// <summary>
 /// Makes a single uncached GET with redirects off. It rejects a non-200 status, a declared length
 /// above maximum, a body that grows past maximum while reading, and a body whose length differs
 /// from a declared Content-Length. For example, with maximum 8388608, a 10 MB body fails at the
 /// first read that crosses the limit.
 /// </summary>
 static byte[] DownloadFrom(string url, int maximum)
 {
  // With AllowAutoRedirect off, a 3xx reply comes back as a response and is rejected by the status
  // check instead of being followed.
  HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect=false; request.Timeout=45000; request.ReadWriteTimeout=15000; request.KeepAlive=false; request.UserAgent="EMEVRAInstaller/1.2"; request.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
  using (HttpWebResponse response=(HttpWebResponse)request.GetResponse())
  {
   if (response.StatusCode != HttpStatusCode.OK) throw new IOException("HTTP " + (int)response.StatusCode);
   if (response.ContentLength > maximum) throw new IOException("Превышен размер файла.");
   using (Stream stream=response.GetResponseStream()) using (MemoryStream memory=new MemoryStream())
   {
    var buffer=new byte[65536]; try { int n; while ((n=stream.Read(buffer,0,buffer.Length))>0) { if (memory.Length + n > maximum) throw new IOException("Превышен размер файла."); memory.Write(buffer,0,n); } }
    catch (WebException) { LogUpdate("Read stalled after bytes=" + memory.Length + " host=" + new Uri(url).Host); throw; }
    // ContentLength is -1 when no length was sent, so this comparison applies only to declared
    // lengths.
    if (response.ContentLength>=0 && memory.Length!=response.ContentLength) throw new IOException("Передача файла прервалась.");
    return memory.ToArray();
   }
  }
 }
 /// <summary>
 /// Fetches piece index through a ?part= query. It tries the sites in the order second, first,
 /// third, and repeats that round once, for six attempts at most. The reply must be 206 with a
 /// Content-Range where start is index*8192 and end is min(start+8192, total)-1. For example, total
 /// 20000 and index 2 give start 16384, end 19999 and 3616 bytes.
 /// </summary>
 static Piece ReadPiece(string relative, int index, int maximum)
 {
  Exception last = null;
  for (int attempt = 0; attempt < 2; attempt++)
  for (int i = 0; i < 3; i++)
  {
   string site = new[] {ReleaseSites[1], ReleaseSites[0], ReleaseSites[2]}[i];
   try
   {
    var request = (HttpWebRequest)WebRequest.Create(site + relative + "?part=" + index); request.AllowAutoRedirect=false; request.KeepAlive=false; request.Timeout=20000; request.ReadWriteTimeout=15000; request.UserAgent="EMEVRAInstaller/1.2";
    using (var response = (HttpWebResponse)request.GetResponse())
    {
     var match = Regex.Match(response.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+)$"); if (response.StatusCode != HttpStatusCode.PartialContent || !match.Success) throw new IOException("Сервер не поддерживает загрузку частями.");
     int start=int.Parse(match.Groups[1].Value), end=int.Parse(match.Groups[2].Value), total=int.Parse(match.Groups[3].Value);
     if (total<1 || total>maximum || start!=index*8192 || end!=Math.Min(start+8192,total)-1) throw new IOException("Некорректные границы части.");
     // Loops because a single Read may return fewer bytes than asked. A zero return before the
     // buffer is full means the piece was truncated.
     var bytes=new byte[end-start+1]; int filled=0; using (var stream=response.GetResponseStream()) while (filled<bytes.Length) { int n=stream.Read(bytes,filled,bytes.Length-filled); if (n==0) throw new IOException("Часть файла обрезана."); filled+=n; }
     // The ETag is kept so DownloadPieces can check that all pieces came from the same server
     // copy.
     return new Piece { Bytes=bytes, Total=total, Tag=response.Headers["ETag"] };
    }
   }
   catch (WebException e) { last=e; LogUpdate("Part retry=" + attempt + " index=" + index + " host=" + new Uri(site).Host + " status=" + e.Status + " " + e.Message); if (e.Response != null) e.Response.Close(); }
   catch (IOException e) { last=e; LogUpdate("Part retry=" + attempt + " index=" + index + " " + e.Message); }
  }
  LogUpdate("Part failed file=" + relative + " part=" + index + " " + last);
  throw new IOException("Не удалось скачать часть файла. Нажми «Повторить». Подробности в update.log.", last);
 }
 /// <summary>
 /// One ranged reply: its bytes, the full file length from Content-Range, and the ETag.
 /// </summary>
 sealed class Piece { public byte[] Bytes; public int Total; public string Tag; }
 /// <summary>
 /// Reassembles a file from 8192-byte pieces. Piece 0 supplies the total size, and the remaining
 /// pieces are fetched two at a time and copied into place. For objects/ names, each piece is
 /// cached on disk so a retry reuses it, and the assembled file must hash to the digest in its
 /// name.
 /// </summary>
 static byte[] DownloadPieces(string relative, int maximum)
 {
  LogUpdate("Small transfers file=" + relative);
  if (TransferStatus != null) TransferStatus("Получение параметров загрузки…");
  // count rounds up, so a total of 20000 gives (20000+8191)/8192 = 3 pieces.
  Piece first=ReadPiece(relative,0,maximum); byte[] result=new byte[first.Total]; int count=(first.Total+8191)/8192; int completed=0; string cache=null;
  // The cache folder is named by a hash of the name, total and ETag, so a changed server file gets
  // a new folder and pieces from different versions are not mixed.
  if (relative.StartsWith("objects/")) { cache=Path.Combine(Root,"partial-cache",Hash(System.Text.Encoding.UTF8.GetBytes(relative+"|"+first.Total+"|"+first.Tag))); Directory.CreateDirectory(cache); }
  Parallel.For(0,count,new ParallelOptions{MaxDegreeOfParallelism=2},delegate(int index)
  {
   int expected=Math.Min(8192,first.Total-index*8192); string part=cache==null?null:Path.Combine(cache,index+".part"); byte[] bytes=null;
   // A cached piece is a 64-character ASCII digest followed by the data. It is used only if its
   // length is expected+64 and the data hashes to that prefix; otherwise the piece is fetched
   // again.
   if (part != null && File.Exists(part)) { var saved=File.ReadAllBytes(part); if (saved.Length==expected+64){ var data=new byte[expected]; Buffer.BlockCopy(saved,64,data,0,expected); if (Hash(data)==System.Text.Encoding.ASCII.GetString(saved,0,64)) bytes=data; } }
   if (bytes == null)
   {
    // Piece 0 is reused from the first request. Every other piece must report the same total and
    // ETag as piece 0.
    Piece current=index==0?first:ReadPiece(relative,index,maximum); if (current.Total!=first.Total || current.Tag!=first.Tag) throw new IOException("Версия на сервере изменилась. Повтори загрузку."); bytes=current.Bytes;
    // The piece is written to .tmp and then moved or replaced, so an interrupted write never
    // leaves a half-written .part file.
    if (part != null) { string temp=part+".tmp"; var digest=System.Text.Encoding.ASCII.GetBytes(Hash(bytes)); using (var stream=File.Create(temp)){ stream.Write(digest,0,digest.Length); stream.Write(bytes,0,bytes.Length); } if(File.Exists(part)) File.Replace(temp,part,null); else File.Move(temp,part); }
   }
   // Interlocked is needed because two pieces can finish together. Status is posted for the first
   // piece, every 16th piece and the last one.
   Buffer.BlockCopy(bytes,0,result,index*8192,bytes.Length); int done=Interlocked.Increment(ref completed); if (TransferStatus != null && (done % 16 == 0 || done==count || done==1)) TransferStatus("Загрузка небольшими частями: " + done + " / " + count + "\nГотовые части сохраняются. При сбое нажми «Повторить».");
  });
  // On a digest mismatch, every cached piece of this file is deleted so the next attempt fetches
  // them fresh.
  if(cache!=null && Hash(result)!=relative.Substring("objects/".Length)) { for(int i=0;i<count;i++){ string f=Path.Combine(cache,i+".part"); if(File.Exists(f)) File.Delete(f); } throw new IOException("Загруженный блок повреждён. Нажми «Повторить», чтобы скачать его заново."); }
  LogUpdate("Small transfer complete bytes=" + result.Length); return result;
 }
 /// <summary>
 /// Parallel.For wraps failures in an AggregateException. The first inner message is returned
 /// instead of the wrapper's generic text.
 /// </summary>
 static string ErrorSummary(Exception error) { var group=error as AggregateException; if (group != null) error=group.Flatten().InnerExceptions[0]; return error.Message; }
 /// <summary>
 /// Downloads channel.json, a JSON object with base64 payload and signature fields. It verifies the
 /// signature over the raw payload bytes using PublicKey and SHA-256, and returns the payload only
 /// if that succeeds. InstallFiles names the version folder after the payload's hash.
 /// </summary>
 static byte[] Manifest()
 {
  byte[] bytes=Download("channel.json",4000000); var values=(System.Collections.Generic.Dictionary<string,object>)new JavaScriptSerializer{MaxJsonLength=6000000}.DeserializeObject(System.Text.Encoding.UTF8.GetString(bytes));
  var payload=Convert.FromBase64String((string)values["payload"]); var signature=Convert.FromBase64String((string)values["signature"]);
  using (var rsa=new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(PublicKey); if (!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new CryptographicException("Подпись обновления не подтверждена."); }
  return payload;
 }
 /// <summary>
 /// Turns a slash-separated manifest path into a full path under root. It rejects empty paths,
 /// colons, backslashes, rooted paths, and segments that are empty, ".", "..", or end in a dot or
 /// space. It then checks that the result begins with root plus a separator. For example, root C:\x
 /// and bin/a.dll give C:\x\bin\a.dll.
 /// </summary>
 static string Inside(string root, string relative)
 {
  if (string.IsNullOrWhiteSpace(relative) || relative.Contains(":") || relative.Contains("\\") || Path.IsPathRooted(relative)) throw new IOException("Некорректный путь в обновлении.");
  foreach (string part in relative.Split('/')) if (part == "." || part == ".." || part.Length == 0 || part.EndsWith(".") || part.EndsWith(" ")) throw new IOException("Некорректный путь.");
  string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
  if (!full.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Путь за пределами папки программы.");
  return full;
 }
 /// <summary>
 /// Returns versions/&lt;digest&gt; when current.txt holds a valid digest and that folder contains
 /// the launcher file. Otherwise it returns null, which callers treat as no installed version.
 /// </summary>
 static string Current()
 {
  if (!File.Exists(Pointer)) return null; string digest=File.ReadAllText(Pointer).Trim(); if (!Hex(digest)) return null; string path=Path.Combine(Root,"versions",digest); return File.Exists(Path.Combine(path,"Medusa.exe"))?path:null;
 }
 /// <summary>
 /// Writes path.tmp and then replaces or moves it into place, so readers see either the whole old
 /// text or the whole new text.
 /// </summary>
 static void Atomic(string path,string text) { string temp=path+".tmp"; File.WriteAllText(temp,text,System.Text.Encoding.UTF8); if(File.Exists(path)) File.Replace(temp,path,null); else File.Move(temp,path); }
 /// <summary>
 /// Given --wait-pid N, polls every 100 ms until that process exits, and throws after 600 polls,
 /// about a minute. GetProcessById throws ArgumentException for a process that has already exited,
 /// and that case is ignored.
 /// </summary>
 static void WaitForLauncher() { int i=Array.IndexOf(Args,"--wait-pid"); int pid; if (i>=0 && i+1<Args.Length && int.TryParse(Args[i+1],out pid)) try { using (var process=Process.GetProcessById(pid)) for (int t=0; !process.HasExited; t++) { if (t==600) throw new IOException("Закрой лаунчер перед обновлением."); Thread.Sleep(100); } } catch (ArgumentException) {} }
 /// <summary>
 /// Runs on the UI thread. In interactive mode it validates the chosen folder and claims it as
 /// Root, then awaits InstallFiles on a worker thread and turns the button into a launch button.
 /// Runs started with --check, --update or as Starter launch the result and close. Any failure is
 /// logged and the button becomes a retry.
 /// </summary>
 async Task Install()
 {
  working = true; ready = false; action.Enabled = false;
  try
  {
   if (!Automatic)
   {
    string requested=Path.GetFullPath(installPath.Text.Trim()).TrimEnd(Path.DirectorySeparatorChar);
    // The path must be rooted and longer than its drive root, so a bare C:\ is refused.
    if (!Path.IsPathRooted(installPath.Text.Trim()) || requested.Length<=Path.GetPathRoot(installPath.Text.Trim()).Length) throw new IOException("Выбери отдельную папку для EMEVRA.");
    // A non-empty folder is accepted only if it already holds both current.txt and the launcher
    // file, or contains the marker file with exactly the expected text.
    if (Directory.Exists(requested) && Directory.GetFileSystemEntries(requested).Length>0 && (!File.Exists(Path.Combine(requested,"current.txt")) || !File.Exists(Path.Combine(requested,"Medusa.exe"))) && (!File.Exists(Path.Combine(requested,"emevra-install.txt")) || File.ReadAllText(Path.Combine(requested,"emevra-install.txt"))!="EMEVRA installation v1")) throw new IOException("Выбери пустую папку или папку установленной EMEVRA.");
    // The marker lets a later run reuse this folder before current.txt exists, for example after
    // an interrupted first install.
    Root=requested; Directory.CreateDirectory(Root); File.WriteAllText(Path.Combine(Root,"emevra-install.txt"),"EMEVRA installation v1");
   }
   // Task.Run moves the downloads off the UI thread. The controls set after the await are touched
   // back on the UI thread.
   installPath.Enabled = false; browse.Enabled = false; target = await Task.Run(InstallFiles); working = false; ready = true; action.Enabled = true; action.Text="Открыть EMEVRA"; progress.Value=100;
   status.Text="EMEVRA установлена.\nОбновления проверяются при каждом запуске.\nЯрлык добавлен на рабочий стол."; if (Array.IndexOf(Args,"--check") >= 0 || Array.IndexOf(Args,"--update") >= 0 || string.Equals(Application.ExecutablePath,Starter,StringComparison.OrdinalIgnoreCase)) { Launch(target); Close(); }
  }
  catch (Exception e) { LogUpdate(e.ToString()); working=false; action.Enabled=true; action.Text="Повторить"; installPath.Enabled=true; browse.Enabled=true; status.Text="Не удалось завершить обновление. Готовые части сохранены.\n" + ErrorSummary(e) + "\nЖурнал: %LOCALAPPDATA%/Medusa/logs/update.log"; }
 }
 /// <summary>
 /// Returns the executable to launch. It rejects a build lower than the one in highest-build.txt,
 /// returns early if current.txt already names this payload, checks free space, builds every file
 /// in staging, and moves the result to versions/&lt;payload hash&gt;. The pointer changes only
 /// after all files verify, so a failure leaves the previous version active.
 /// </summary>
 string InstallFiles()
 {
  // previous is captured before anything changes so that unchanged files can be copied from it.
  Report("Проверяю актуальную версию…",1); WaitForLauncher(); Directory.CreateDirectory(Root); Directory.CreateDirectory(Path.Combine(Root,"versions")); string previous=Current();
  byte[] payload=Manifest(); string digest=Hash(payload); var json=new JavaScriptSerializer{MaxJsonLength=6000000}; var manifest=(System.Collections.Generic.Dictionary<string,object>)json.DeserializeObject(System.Text.Encoding.UTF8.GetString(payload));
  long build=Convert.ToInt64(manifest["build"]);
  // For example, a stored 42 with manifest build 41 throws, while an equal build passes.
  if (File.Exists(Path.Combine(Root,"highest-build.txt")) && build<long.Parse(File.ReadAllText(Path.Combine(Root,"highest-build.txt")))) throw new IOException("Сайт вернул устаревшее обновление.");
  object[] files=(object[])manifest["files"]; if (files.Length<1 || files.Length>20000) throw new IOException("Некорректный список файлов.");
  // An identical payload hash means this release is already active, so only the shortcuts and the
  // registry entry are refreshed.
  string destination=Path.Combine(Root,"versions",digest); if (previous!=null && string.Equals(previous,destination,StringComparison.OrdinalIgnoreCase)) { Register(previous); return AppExecutable(previous); }
  DriveInfo drive=new DriveInfo(Path.GetPathRoot(Root)); long total=0; foreach (System.Collections.Generic.Dictionary<string,object> file in files) { long size=Convert.ToInt64(file["size"]); if (size<0 || size>2000000000L) throw new IOException("Некорректный размер."); total+=size; }
  // Requires twice the total plus 100,000,000 bytes free, covering both the chunk cache and the
  // staged copy. For example, 1,000,000,000 bytes of files need 2,100,000,000 free. The total
  // itself is capped at 8,000,000,000.
  if (total>8000000000L || drive.AvailableFreeSpace < total*2 + 100000000L) throw new IOException("Недостаточно свободного места для установки.");
  // A unique staging folder keeps a partly built version apart from finished ones. cache holds
  // whole chunk objects by digest and is shared across versions. paths rejects duplicate entries
  // regardless of case.
  string staging=Path.Combine(Root,"versions","staging-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staging); string cache=Path.Combine(Root,"cache"); Directory.CreateDirectory(cache); var paths=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase); int done=0;
  foreach (System.Collections.Generic.Dictionary<string,object> file in files)
  {
   // Progress moves from 3 toward 96. For example, file 5 of 10 reports 3 + 465/10 = 49.
   string relative=(string)file["path"]; string sha=(string)file["sha256"]; if (!Hex(sha) || !paths.Add(relative)) throw new IOException("Некорректный файл обновления."); string target=Inside(staging,relative); Directory.CreateDirectory(Path.GetDirectoryName(target)); Report("Обновление EMEVRA " + manifest["version"] + "\nФайл " + (++done) + " из " + files.Length,3 + done*93/files.Length);
   // A file that already matches in size and hash in the previous version is copied instead of
   // rebuilt.
   string old=previous==null?null:Inside(previous,relative); if (old!=null && File.Exists(old) && new FileInfo(old).Length==Convert.ToInt64(file["size"]) && FileHash(old)==sha) { File.Copy(old,target); continue; }
   // Each file is the concatenation, in manifest order, of byte ranges cut from chunk objects.
   using (FileStream output=File.Create(target)) foreach (System.Collections.Generic.Dictionary<string,object> chunk in (object[])file["chunks"])
   {
    // A chunk is downloaded only if the cached copy is missing or wrong, and it is checked for
    // size and digest before caching. Then bytes offset to offset+length are copied from it. The
    // long cast keeps offset+length from overflowing int.
    string chunkDigest=(string)chunk["sha256"]; int size=Convert.ToInt32(chunk["size"]); if (!Hex(chunkDigest) || size<0 || size>8388608) throw new IOException("Некорректный блок обновления."); string source=Path.Combine(cache,chunkDigest); if (!File.Exists(source) || new FileInfo(source).Length!=size || FileHash(source)!=chunkDigest) { byte[] body=Download("objects/"+chunkDigest,8388608); if (body.Length!=size || Hash(body)!=chunkDigest) throw new IOException("Файл повреждён при загрузке. Повтори обновление."); File.WriteAllBytes(source,body); } int offset=Convert.ToInt32(chunk["offset"]), length=Convert.ToInt32(chunk["length"]); if (offset<0 || length<0 || (long)offset+length>size) throw new IOException("Некорректные границы блока."); using (FileStream input=File.OpenRead(source)) { input.Position=offset; byte[] data=new byte[65536]; int remaining=length; while (remaining>0) { int read=input.Read(data,0,Math.Min(data.Length,remaining)); if (read==0) throw new IOException("Блок обрезан."); output.Write(data,0,read); remaining-=read; } }
   }
   // The rebuilt file must match the manifest size and whole-file hash before the next entry is
   // processed.
   if (new FileInfo(target).Length!=Convert.ToInt64(file["size"]) || FileHash(target)!=sha) throw new IOException("Не совпадает контрольная сумма файла.");
  }
  // If versions/<digest> already exists from an earlier run, it is accepted only when every listed
  // file exists there and matches its hash.
  if (!File.Exists(Path.Combine(staging,"Medusa.exe"))) throw new IOException("В релизе отсутствует лаунчер."); if (!Directory.Exists(destination)) Directory.Move(staging,destination); else foreach (System.Collections.Generic.Dictionary<string,object> file in files) if (!File.Exists(Inside(destination,(string)file["path"])) || FileHash(Inside(destination,(string)file["path"]))!=(string)file["sha256"]) throw new IOException("Папка версии повреждена. Обратитесь в поддержку.");
  // highest-build.txt is written before current.txt, and then the shortcuts and the uninstall
  // entry are refreshed.
  Atomic(Path.Combine(Root,"highest-build.txt"),build.ToString()); Atomic(Pointer,digest); Register(destination); return AppExecutable(destination);
 }
 /// <summary>
 /// Copies this executable to Starter if it is absent. It then writes desktop and Start menu
 /// shortcuts that run Starter with --check, and a per-user uninstall entry whose command runs
 /// Starter with --uninstall.
 /// </summary>
 static void Register(string version)
 {
  if (!File.Exists(Starter)) File.Copy(Application.ExecutablePath,Starter);
  string[] folders = new[] {Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "EMEVRA")};
  foreach (string folder in folders)
  {
   Directory.CreateDirectory(folder);
   // The WScript.Shell COM objects are released explicitly after each shortcut is saved.
   dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell"); dynamic link=shell.CreateShortcut(Path.Combine(folder,"EMEVRA.lnk")); link.TargetPath=Starter; link.Arguments="--check"; link.WorkingDirectory=Root; link.IconLocation=Path.Combine(version,"Medusa.exe")+",0"; link.Save(); if (Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link); if (Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
  }
  using (RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Medusa"))
  {
   key.SetValue("DisplayName","EMEVRA"); key.SetValue("Publisher","EMEVRA"); key.SetValue("InstallLocation",Root); key.SetValue("DisplayIcon",Path.Combine(version,"Medusa.exe")); key.SetValue("UninstallString","\""+Starter+"\" --uninstall"); key.SetValue("NoModify",1); key.SetValue("NoRepair",1);
  }
 }
 /// <summary>
 /// Prefers EMEVRA.exe in the version folder and otherwise falls back to the launcher file name.
 /// </summary>
 static string AppExecutable(string directory) { string app=Path.Combine(directory,"EMEVRA.exe"); return File.Exists(app)?app:Path.Combine(directory,"Medusa.exe"); }
 static void Launch(string exe) { Process.Start(new ProcessStartInfo(exe){WorkingDirectory=Path.GetDirectoryName(exe),UseShellExecute=true}); }
 /// <summary>
 /// After confirmation, copies this executable to a uniquely named temp file and starts it with
 /// --cleanup and this process id. The copy then waits for this process to exit before deleting
 /// Root, which contains Starter.
 /// </summary>
 void Uninstall()
 {
  uninstallMode=true;
  if (MessageBox.Show("Удалить EMEVRA? Настройки и счётчики останутся в профиле Windows.","EMEVRA",MessageBoxButtons.YesNo)!=DialogResult.Yes) { Close(); return; }
  string helper=Path.Combine(Path.GetTempPath(),"Medusa-Uninstall-"+Guid.NewGuid().ToString("N")+".exe"); File.Copy(Application.ExecutablePath,helper); Process.Start(new ProcessStartInfo(helper,"--cleanup --wait-pid "+Process.GetCurrentProcess().Id){UseShellExecute=false}); Close();
 }
 /// <summary>
 /// Runs in the temp helper. It waits for the parent, then deletes Root, both shortcuts, the
 /// uninstall key and the session file, leaving the logs and other profile data. Any exception
 /// shows a single close-and-retry message.
 /// </summary>
 static void Cleanup()
 {
  try
  {
   WaitForLauncher(); if (Directory.Exists(Root)) RemoveInstallDirectory(Root);
   foreach (string shortcut in new[] {Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"EMEVRA.lnk"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"EMEVRA","EMEVRA.lnk")}) if (File.Exists(shortcut)) File.Delete(shortcut);
   // Passing false means a missing key does not throw.
   Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Medusa",false);
   string session=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Medusa","session.dpapi"); if (File.Exists(session)) File.Delete(session);
   MessageBox.Show("EMEVRA удалена. Настройки и счётчики сохранены.","EMEVRA");
  } catch (Exception) { MessageBox.Show("Закрой EMEVRA и повтори удаление.","EMEVRA"); }
 }
 /// <summary>
 /// Deletes recursively, but only when the path is Root or lies inside it.
 /// </summary>
 static void RemoveInstallDirectory(string path) {
  string full=Path.GetFullPath(path), root=Path.GetFullPath(Root);
  if (full!=root && !full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Unexpected uninstall path");
  // A reparse point such as a junction is removed as an entry, without descending into its target.
  if ((File.GetAttributes(full) & FileAttributes.ReparsePoint)!=0) { Directory.Delete(full,false); return; }
  foreach(string file in Directory.GetFiles(full)) File.Delete(file);
  // Each recursive call checks its subfolder against Root again before deleting.
  foreach(string directory in Directory.GetDirectories(full)) RemoveInstallDirectory(directory);
  Directory.Delete(full,false);
 }
}
