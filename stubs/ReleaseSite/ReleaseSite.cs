// Stand-in for EMEVRA's release sites. "publish" cuts a folder's files into content-addressed objects
// and signs the list as channel.json with the site's own key pair (made once, kept in key.xml; its
// public half goes to public.xml for MEDUSA_RELEASE_KEY). "serve" answers <any base>/channel.json and
// <any base>/objects/<sha256> on 127.0.0.1, whole or in 8192-byte parts (?part=N), for an hour or
// until it is signalled; with "stall" a whole-file answer sends a few bytes, then nothing for a minute.
//   ReleaseSite.exe publish <release folder> <site folder> <build> <version>
//   ReleaseSite.exe serve <site folder> <port> [stall]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public static class ReleaseSite
{
    const int ObjectSize = 65536, PartSize = 8192;

    static void Main(string[] args)
    {
        if (args[0] == "publish") { Publish(args[1], args[2], long.Parse(args[3]), args[4]); return; }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[2] + "/");
        listener.Start();
        new Thread(() => { while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(args[1], context, args.Length > 3 && args[3] == "stall")); } }) { IsBackground = true }.Start();
        Thread.Sleep(TimeSpan.FromHours(1));
    }

    public static string Publish(string release, string site, long build, string version)
    {
        Directory.CreateDirectory(Path.Combine(site, "objects"));
        string keyFile = Path.Combine(site, "key.xml");
        using (var rsa = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
        {
            if (File.Exists(keyFile)) rsa.FromXmlString(File.ReadAllText(keyFile)); else File.WriteAllText(keyFile, rsa.ToXmlString(true));
            var files = new List<object>();
            foreach (string path in Directory.GetFiles(release, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                byte[] bytes = File.ReadAllBytes(path);
                var chunks = new List<object>();
                for (int offset = 0; offset < bytes.Length; offset += ObjectSize)
                {
                    byte[] piece = bytes.Skip(offset).Take(ObjectSize).ToArray(); string digest = Hash(piece);
                    File.WriteAllBytes(Path.Combine(site, "objects", digest), piece);
                    chunks.Add(new Dictionary<string, object> { { "sha256", digest }, { "size", piece.Length }, { "offset", 0 }, { "length", piece.Length } });
                }
                string relative = path.Substring(release.TrimEnd('/').Length + 1);
                files.Add(new Dictionary<string, object> { { "path", relative }, { "size", bytes.Length }, { "sha256", Hash(bytes) }, { "chunks", chunks } });
            }
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "build", build }, { "version", version }, { "files", files } }));
            byte[] signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            File.WriteAllText(Path.Combine(site, "channel.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } }));
            File.WriteAllText(Path.Combine(site, "public.xml"), rsa.ToXmlString(false));
            return rsa.ToXmlString(false);
        }
    }

    public static string Hash(byte[] data)
    {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static void Answer(string site, HttpListenerContext context, bool stall)
    {
        var response = context.Response;
        try
        {
            var name = Regex.Match(context.Request.Url.AbsolutePath, "/(channel\\.json|objects/[0-9a-f]{64})$");
            string file = Path.Combine(site, name.Groups[1].Value), part = context.Request.QueryString["part"];
            byte[] bytes = name.Success && File.Exists(file) ? File.ReadAllBytes(file) : null;
            int index = part == null ? 0 : int.Parse(part), start = index * PartSize;
            if (bytes == null || (part != null && start >= bytes.Length)) { response.StatusCode = 404; response.Close(); return; }
            if (part != null)
            {
                int length = Math.Min(PartSize, bytes.Length - start);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + (start + length - 1) + "/" + bytes.Length);
                response.AddHeader("ETag", "\"" + Hash(bytes) + "\"");
                response.ContentLength64 = length;
                response.OutputStream.Write(bytes, start, length);
            }
            else
            {
                response.ContentLength64 = bytes.Length;
                if (stall) { response.OutputStream.Write(bytes, 0, Math.Min(16, bytes.Length)); response.OutputStream.Flush(); Thread.Sleep(60000); response.Abort(); return; }
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }
        catch (Exception e) { Console.Error.WriteLine(context.Request.Url + ": " + e.Message); }
    }
}
