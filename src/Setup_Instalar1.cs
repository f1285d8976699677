/*
 * Validates a release manifest, checks a downloaded installer against it, and starts the download
 * window. Validate turns a manifest dictionary into a Package, and Verify checks a local file
 * against that Package's size, header and SHA-256. Main either runs a self-test of both methods
 * and writes the results as JSON, or reads the install directory from the arguments and opens a
 * DownloadWindow with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class Bootstrap
{
    /// <summary>
    /// Hash holds 64 lowercase hex characters and Bytes the exact expected file length.
    /// </summary>
    internal sealed class Package { internal string Url; internal string Hash; internal long Bytes; }

    internal const string Endpoint = "https://release-host.example/api.php?action=release";

    /// <summary>
    /// The sha256, url and bytes keys must all be present, since the indexer throws on a missing
    /// key. The URL must be absolute HTTPS on the one host, on the default port, with no user info,
    /// and with a path of /download.php or /downloads/&lt;name&gt;.exe.
    /// </summary>
    internal static Package Validate(Dictionary<string,object> p)
    {
        string hash = Convert.ToString(p["sha256"], CultureInfo.InvariantCulture);
        Uri uri; long bytes;
        if (!Uri.TryCreate(Convert.ToString(p["url"]), UriKind.Absolute, out uri) || uri.Scheme != "https" ||
            uri.Host != "release-host.example" || !uri.IsDefaultPort || uri.UserInfo != "" ||
            (uri.AbsolutePath != "/download.php" && !Regex.IsMatch(uri.AbsolutePath, @"^/downloads/[A-Za-z0-9_.-]+\.exe$")))
            throw new Exception("Endereço de instalação não autorizado.");
        // NumberStyles.None rejects signs and whitespace, and the upper bound 350 * 1048576 is
        // 367001600 bytes.
        if (!Int64.TryParse(Convert.ToString(p["bytes"], CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture, out bytes) ||
            bytes < 64 || bytes > 350 * 1048576L ||
            !Regex.IsMatch(hash ?? "", "^[a-f0-9]{64}$"))
            throw new Exception("Publicação sem tamanho ou integridade válidos.");
        return new Package {
            Bytes = bytes, Hash = hash,
            Url = uri.AbsolutePath == "/download.php"
                ? "https://release-host.example/download.php?format=exe&sha256=" + hash
                : uri.AbsoluteUri
        };
    }

    internal static void Verify(string path, Package p)
    {
        // The size is compared first, so a truncated file is rejected without reading it.
        if (new FileInfo(path).Length != p.Bytes) throw new Exception("O tamanho do instalador não confere.");
        using (FileStream stream = File.OpenRead(path)) {
            // The first two bytes must be ASCII "MZ", the Windows executable signature.
            if (stream.ReadByte() != 77 || stream.ReadByte() != 90) throw new Exception("O arquivo não é um instalador Windows.");
            // Rewinding is required so the hash covers the whole file and not just the bytes after
            // the header.
            stream.Position = 0;
            using (SHA256 sha = SHA256.Create()) {
                // The hash is formatted as lowercase hex without dashes to match the format
                // Validate enforces.
                string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (hash != p.Hash) throw new Exception("A integridade do instalador não confere. Tente baixar novamente.");
            }
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // args[1] is the results file, and return codes 2, 3 and 4 identify which check failed.
        if (args.Length == 2 && args[0] == "--self-test") {
            List<string> r = new List<string>();
            Dictionary<string,object> ok = new Dictionary<string,object> {
                {"url","https://release-host.example/download.php?format=exe"},
                {"bytes",128},{"sha256",new string('a',64)}};
            Validate(ok); r.Add("manifesto HTTPS válido");
            foreach (string u in new[]{"http://release-host.example/download.php","https://outro.com/app/download.php",
                "https://release-host.example.evil.test/download.php","https://x@release-host.example/download.php",
                "https://release-host.example:444/download.php"}) {
                // Each bad URL reuses the same dictionary, so only the url entry differs from the
                // accepted case.
                ok["url"]=u; bool blocked=false; try{Validate(ok);}catch{blocked=true;}
                if(!blocked) return 2; r.Add("URL inválida bloqueada");
            }
            string tmp=Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1])), "bootstrap-"+Guid.NewGuid().ToString("N")+".exe");
            try {
                byte[] content=new byte[128]; content[0]=77; content[1]=90; File.WriteAllBytes(tmp, content);
                string hash; using (SHA256 sha=SHA256.Create()) hash=BitConverter.ToString(sha.ComputeHash(content)).Replace("-","").ToLowerInvariant();
                Package good=new Package{Bytes=128,Hash=hash}; Verify(tmp,good); r.Add("arquivo íntegro aceito");
                // Changing the last byte keeps the size and header intact, so only the hash
                // comparison can reject this file.
                content[127]=1; File.WriteAllBytes(tmp,content); bool tampered=false; try{Verify(tmp,good);}catch{tampered=true;}
                if(!tampered) return 3; r.Add("conteúdo alterado bloqueado");
                // Sixty-four zero bytes fail the size check first.
                File.WriteAllBytes(tmp,new byte[64]); tampered=false; try{Verify(tmp,good);}catch{tampered=true;}
                if(!tampered) return 4; r.Add("arquivo incompleto bloqueado");
            } finally { if (File.Exists(tmp)) File.Delete(tmp); }
            File.WriteAllText(args[1], new JavaScriptSerializer().Serialize(r)); return 0;
        }
        string dir = "";
        // If several /D= arguments are given, the last one wins, and dir stays empty when none is
        // given.
        foreach (string arg in args)
            if (arg.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) dir = arg.Substring(3);
        // A directory containing a quote or line break ends the program with code 2.
        if (dir.Contains("\"") || dir.Contains("\r") || dir.Contains("\n")) return 2;
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new DownloadWindow(dir));
        return 0;
    }
}
