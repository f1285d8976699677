using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class DownloadWindow : Form
{
  readonly Label status = new Label();
  readonly ProgressBar progress = new ProgressBar();
  readonly Button retry = new Button();
  readonly Button cancel = new Button();
  readonly string destination;
  CancellationTokenSource cancellation;
  bool running;
  bool installing;

  internal DownloadWindow(string dir)
  {
    destination = dir;
    Text = "Instalar Live Interativa 1.0";
    Width = 550;
    Height = 240;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    status.SetBounds(25, 25, 485, 65);
    status.Text = "Consultando o instalador oficial em release-host.example…";
    progress.SetBounds(25, 100, 485, 22);
    retry.SetBounds(25, 140, 220, 32);
    retry.Text = "Tentar novamente";
    retry.Visible = false;
    retry.Click += async (s, e) => await Install();
    cancel.SetBounds(365, 140, 145, 32);
    cancel.Text = "Cancelar";
    cancel.Click += (s, e) => { if (cancellation != null) cancellation.Cancel(); };
    Controls.AddRange(new Control[] { status, progress, retry, cancel });
    // Runs after the cancelling handler on the same click, so one click either stops a running
    // download or, when idle, closes the window.
    cancel.Click += (s, e) => { if (!running) Close(); };
    Shown += async (s, e) => await Install();
    // Once the installer has been launched, closing the window no longer cancels the token.
    FormClosing += (s, e) => { if (running && !installing && cancellation != null) cancellation.Cancel(); };
  }

  async Task<HttpWebResponse> Open(string url, CancellationToken token)
  {
    var request = (HttpWebRequest)WebRequest.Create(url);
    // With redirects off, a 3xx reply fails the 200 check below.
    request.AllowAutoRedirect = false;
    request.UserAgent = "LiveInterativa-Installer/6.0.4";
    request.Timeout = 60000;
    // Aborting the request covers only the wait for headers; body reads rely on the token passed
    // to ReadAsync.
    var registration = token.Register(() => request.Abort());
    try {
      var response = (HttpWebResponse)await request.GetResponseAsync();
      if (response.StatusCode != HttpStatusCode.OK) { response.Dispose(); throw new Exception("O servidor não confirmou o download."); }
      return response;
    } finally { registration.Dispose(); }
  }

  async Task Install()
  {
    // Shown and Retry both call Install; this blocks a second run while one is active.
    if (running) return;
    running = true;
    installing = false;
    retry.Visible = false;
    cancel.Enabled = true;
    progress.Value = 0;
    cancellation = new CancellationTokenSource();
    cancellation.CancelAfter(TimeSpan.FromMinutes(20));
    var token = cancellation.Token;
    // A fresh folder per attempt keeps FileMode.CreateNew from colliding with a file left by an
    // earlier try.
    string dir = Path.Combine(Path.GetTempPath(), "LiveInterativa-" + Guid.NewGuid().ToString("N"));
    string file = Path.Combine(dir, "Instalar.exe");
    Directory.CreateDirectory(dir);
    try {
      status.Text = "Consultando o instalador oficial em release-host.example…";
      HttpWebResponse response = await Open(Bootstrap.Endpoint, token);
      string json;
      using (response) using (Stream s = response.GetResponseStream()) using (var ms = new MemoryStream()) {
        byte[] b = new byte[8192]; int n;
        while ((n = await s.ReadAsync(b, 0, b.Length, token)) > 0) {
          // The release reply is capped at 1 MiB and checked before each write.
          if (ms.Length + n > 1048576) throw new Exception("Resposta de atualização muito grande.");
          ms.Write(b, 0, n);
        }
        json = Encoding.UTF8.GetString(ms.ToArray());
      }
      var obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
      var release = (Dictionary<string, object>)obj["release"];
      string version = Convert.ToString(release["version"]);
      Version v;
      // Unparseable versions and versions below 6.0.4 are rejected.
      if (!Version.TryParse(version, out v) || v.CompareTo(new Version(6, 0, 4)) < 0) throw new Exception("O instalador completo desta prévia ainda não foi publicado. Tente mais tarde ou use o instalador offline.");
      var packages = (Dictionary<string, object>)release["packages"];
      if (!packages.ContainsKey("exe")) throw new Exception("O administrador ainda precisa publicar o instalador completo.");
      Bootstrap.Package pkg = Bootstrap.Validate((Dictionary<string, object>)packages["exe"]);
      response = await Open(pkg.Url, token);
      using (response) using (Stream input = response.GetResponseStream())
      using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
        byte[] b = new byte[65536]; int n; long done = 0;
        while ((n = await input.ReadAsync(b, 0, b.Length, token)) > 0) {
          done += n;
          // The size is checked before writing, so done never exceeds pkg.Bytes and progress stays
          // at or below 100, e.g. 50 MiB of 200 MiB gives 25.
          if (done > pkg.Bytes) throw new Exception("O download ultrapassou o tamanho publicado.");
          await output.WriteAsync(b, 0, n, token);
          progress.Value = (int)(done * 100 / pkg.Bytes);
          status.Text = "Baixando Live Interativa: " + (done / 1048576.0).ToString("0.0") + " / " + (pkg.Bytes / 1048576.0).ToString("0.0") + " MB";
        }
      }
      status.Text = "Conferindo a integridade dos arquivos…";
      await Task.Run(() => Bootstrap.Verify(file, pkg), token);
      // A cancel or the 20-minute timeout during verification still stops before launch.
      token.ThrowIfCancellationRequested();
      installing = true;
      cancel.Enabled = false;
      status.Text = "Download verificado. Conclua a instalação na janela do instalador.";
      // Quotes are stripped so the path stays inside one quoted argument.
      string arguments = destination == "" ? "" : "\"/D=" + (destination ?? "").Replace("\"", "") + "\"";
      using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })) {
        // Waiting on the thread pool keeps the window responsive.
        await Task.Run(() => process.WaitForExit());
        if (process.ExitCode != 0) throw new Exception("Instalação não concluída. Código " + process.ExitCode + ". Feche o aplicativo anterior e tente novamente.");
      }
      status.Text = "Instalação concluída. Abra Live Interativa pelo atalho da área de trabalho.";
      progress.Value = 100; cancel.Text = "Fechar"; cancel.Enabled = true; cancel.Click += delegate { Close(); };
    } catch (Exception ex) {
      if (!IsDisposed) {
        status.Text = token.IsCancellationRequested ? "Download cancelado. Nenhum arquivo do aplicativo foi alterado." : ex.Message;
        retry.Visible = true; cancel.Text = "Fechar"; cancel.Enabled = true;
      }
    } finally {
      running = false;
      // Only an empty folder is removed, and cleanup errors are ignored.
      try { if (File.Exists(file)) File.Delete(file); if (Directory.Exists(dir)) Directory.Delete(dir, false); }
      catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }
}
