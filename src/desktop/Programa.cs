/*
 * Runs a single-instance Windows desktop shell that shows a web app in a WebView2 control. The app
 * comes either from a Node backend the shell starts on this PC at port 8082, or from a LAN server
 * URL. Main claims a named mutex, and a second launch only signals a named event, which a
 * background thread in the window turns into bringing the window to the front. The window reads
 * its mode at construction, shows a status label while it polls the server's /health endpoint,
 * then swaps in the browser view. Closing with the X hides the window to the tray, and only the
 * tray's Salir entry really exits and stops the local backend.
 */
using System;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using System.Drawing;

internal static class Programa
{
    private static Mutex instancia;
    [STAThread]
    private static void Main()
    {
        bool creada;
        // initiallyOwned is true, so creada comes back false when another process in the same
        // session (the Local\ namespace) already holds this name.
        instancia = new Mutex(true, @"Local\CredicontVentana", out creada);
        if (!creada)
        {
            // solo apuntar la notificación; el Mutex dura lo que viva el proceso.
            try { EventWaitHandle.OpenExisting(@"Local\CredicontMostrar").Set(); } catch (Exception) { }
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Ventana());
        // Keeps the mutex reachable until the message loop ends, so the name stays claimed for as
        // long as the window exists.
        GC.KeepAlive(instancia);
    }
}

internal sealed class Ventana : Form
{
    readonly string raiz;
    readonly string datos;
    /// <summary>
    /// The same port is used for the local base URL, the health checks, the backend's PORT variable
    /// and the shutdown request.
    /// </summary>
    string puerto = "8082";
    readonly WebView2 vista = new WebView2();
    readonly Label aviso = new Label();
    readonly NotifyIcon bandeja = new NotifyIcon();
    /// <summary>
    /// Uses the same name that Main opens from a second launch. AutoReset means each Set wakes the
    /// waiting thread exactly once.
    /// </summary>
    readonly EventWaitHandle mostrar = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\CredicontMostrar");
    /// <summary>
    /// salir tells a real exit apart from hiding to the tray. avisoMostrado limits the tray balloon
    /// to one showing per run.
    /// </summary>
    bool salir, avisoMostrado;

    public Ventana()
    {
        raiz = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Credicont");
        datos = Path.Combine(raiz, "datos");
        Directory.CreateDirectory(datos);
        // Must run after datos is assigned, because RutaCliente builds its path from it.
        LeerModo();

        Text = "CREDICONT | Sistema Central de Gestión Financiera";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1240, 800);
        MinimumSize = new Size(900, 620);
        string ico = Path.Combine(raiz, "credicont.ico");
        if (File.Exists(ico)) Icon = new Icon(ico);

        // panel de estado mientras levanta
        aviso.Dock = DockStyle.Fill;
        aviso.TextAlign = ContentAlignment.MiddleCenter;
        aviso.Font = new Font("Segoe UI", 14f);
        aviso.ForeColor = Color.FromArgb(10, 61, 115);
        aviso.Text = "Abriendo Credicont…";
        // The label and the browser are both docked Fill, and only one of them is visible at a
        // time. AlMostrar flips them once the server answers.
        Controls.Add(aviso);

        vista.Dock = DockStyle.Fill;
        vista.Visible = false;
        Controls.Add(vista);

        // bandeja
        bandeja.Icon = Icon ?? SystemIcons.Application;
        bandeja.Text = "Credicont";
        bandeja.Visible = true;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir", null, delegate { Traer(); });
        menu.Items.Add("Modo red local (cliente LAN)…", null, delegate { ConfigurarCliente(); });
        menu.Items.Add("Modo servidor (esta PC)", null, delegate { VolverServidor(); });
        menu.Items.Add("Salir", null, delegate { CerrarDelTodo(); });
        bandeja.ContextMenuStrip = menu;
        bandeja.MouseClick += delegate(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) Traer();
        };

        // una segunda carga avisa a la ventana ya abierta
        new Thread(delegate()
        {
            // Blocks until a second launch sets the event. BeginInvoke moves Traer onto the UI
            // thread. If the form's handle is gone, the call throws and the thread ends.
            while (mostrar.WaitOne())
            {
                if (salir) return;
                try { BeginInvoke(new Action(Traer)); } catch (Exception) { return; }
            }
        }) { IsBackground = true }.Start();

        Shown += AlMostrar;
    }

    bool modoCliente;
    string urlBase;

    string RutaCliente() { return Path.Combine(datos, "cliente.json"); }

    void LeerModo()
    {
        modoCliente = false;
        urlBase = "http://127.0.0.1:" + puerto + "/";
        string env = Environment.GetEnvironmentVariable("CREDICONT_SERVER");
        if (!string.IsNullOrWhiteSpace(env))
        {
            modoCliente = true;
            urlBase = NormalizarUrl(env);
            return;
        }
        string cfg = RutaCliente();
        if (!File.Exists(cfg)) return;
        try
        {
            string j = File.ReadAllText(cfg);
            // A missing key, a mode other than "cliente", or any read error leaves the defaults
            // from above in place, so the app runs in server mode.
            string modo = Extraer(j, "modo");
            string server = Extraer(j, "servidorUrl");
            if (string.Equals(modo, "cliente", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(server))
            {
                modoCliente = true;
                urlBase = NormalizarUrl(server);
            }
        }
        catch (Exception) { }
    }

    static string Extraer(string json, string clave)
    {
        // Returns the first quoted string value for the key, matched case-insensitively, or ""
        // when the key is absent. The key goes into the pattern as-is, so it should be a plain
        // word.
        Match m = Regex.Match(json, "\"" + clave + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    static string NormalizarUrl(string url)
    {
        string u = (url ?? "").Trim().TrimEnd('/');
        if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            u = "http://" + u;
        }
        return u + "/";
    }

    void GuardarCliente(bool cliente, string servidorUrl)
    {
        // Writes the JSON by hand, escaping backslashes and quotes in the URL, in the shape that
        // Extraer and LeerModo read back.
        string j = "{\r\n  \"modo\": \"" + (cliente ? "cliente" : "servidor") + "\",\r\n  \"servidorUrl\": \""
            + (servidorUrl ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"\r\n}\r\n";
        File.WriteAllText(RutaCliente(), j, new UTF8Encoding(false));
    }

    void ConfigurarCliente()
    {
        // Offers the current server when already in client mode, and a sample LAN address
        // otherwise.
        string inicial = modoCliente ? urlBase.TrimEnd('/') : "http://192.168.1.10:8082";
        using (var dlg = new Form())
        {
            dlg.Text = "Modo cliente LAN";
            dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
            dlg.StartPosition = FormStartPosition.CenterParent;
            dlg.ClientSize = new Size(460, 150);
            dlg.MaximizeBox = false;
            dlg.MinimizeBox = false;
            var lbl = new Label {
                Text = "URL del servidor Credicont (IP:puerto). Esta PC no pedirá licencia propia.",
                Bounds = new Rectangle(12, 12, 430, 36) };
            var txt = new TextBox { Text = inicial, Bounds = new Rectangle(12, 55, 430, 24) };
            var ok = new Button { Text = "Guardar", DialogResult = DialogResult.OK, Bounds = new Rectangle(250, 100, 90, 28) };
            var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(350, 100, 90, 28) };
            dlg.Controls.Add(lbl);
            dlg.Controls.Add(txt);
            dlg.Controls.Add(ok);
            dlg.Controls.Add(cancel);
            dlg.AcceptButton = ok;
            dlg.CancelButton = cancel;
            // Cancelling or leaving the box blank returns without touching cliente.json and
            // without exiting.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (string.IsNullOrWhiteSpace(txt.Text)) return;
            GuardarCliente(true, NormalizarUrl(txt.Text).TrimEnd('/'));
        }
        MessageBox.Show("Modo cliente guardado. Reinicie Credicont para conectar al servidor.", Text);
        // The mode is read only in the constructor, so the new setting takes effect after a
        // restart, and the app exits here.
        CerrarDelTodo();
    }

    void VolverServidor()
    {
        GuardarCliente(false, "");
        MessageBox.Show("Modo servidor activado. Reinicie Credicont.", Text);
        CerrarDelTodo();
    }

    /// <summary>
    /// This is an async void event handler, so any exception is caught here and shown in the status
    /// label instead of escaping.
    /// </summary>
    async void AlMostrar(object sender, EventArgs e)
    {
        try
        {
            if (modoCliente)
            {
                aviso.Text = "Conectando al servidor de la red…";
                if (!await EsperarUrl(urlBase))
                {
                    aviso.Text = "No se pudo conectar a " + urlBase
                        + "\r\nRevise la IP/puerto o vuelva a modo servidor desde el ícono de bandeja.";
                    return;
                }
            }
            else
            {
                // Starts the backend only if nothing answers yet, then waits for /health before
                // the browser is created.
                AsegurarServidor();
                if (!await EsperarServidorLocal())
                {
                    aviso.Text = "Credicont no pudo abrir la base de esta computadora.";
                    return;
                }
            }
            var propiedades = new CoreWebView2CreationProperties();
            // The browser profile lives under the data folder. It must be set before
            // EnsureCoreWebView2Async, which creates the browser with it.
            propiedades.UserDataFolder = Path.Combine(datos, "webview");
            vista.CreationProperties = propiedades;
            await vista.EnsureCoreWebView2Async();
            vista.CoreWebView2.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs ev)
            {
                // Requests for a new window are cancelled and loaded in this same view instead.
                ev.Handled = true;
                if (!string.IsNullOrEmpty(ev.Uri)) vista.CoreWebView2.Navigate(ev.Uri);
            };
            vista.Source = new Uri(urlBase);
            vista.Visible = true;
            aviso.Visible = false;
            Text = modoCliente
                ? "CREDICONT | Cliente LAN · " + urlBase.TrimEnd('/')
                : "CREDICONT | Sistema Central de Gestión Financiera";
        }
        catch (Exception ex)
        {
            aviso.Text = ex.Message;
        }
    }

    /// <summary>Arranca el backend local con node.</summary>
    void AsegurarServidor()
    {
        // Avoids starting a second backend on the same port when one already answers /health.
        if (RespondeLocal()) return;
        var info = new ProcessStartInfo();
        info.FileName = Path.Combine(raiz, "node", "node.exe");
        info.Arguments = "\"" + Path.Combine(raiz, "app", "dist", "index.js") + "\"";
        info.WorkingDirectory = Path.Combine(raiz, "app");
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        // The backend's configuration comes entirely from these variables, and the data folder is
        // passed as CREDICONT_HOME.
        info.EnvironmentVariables["CREDICONT_STANDALONE"] = "1";
        info.EnvironmentVariables["CREDICONT_HOME"] = datos;
        info.EnvironmentVariables["CLOUDFLARED_BIN"] = Path.Combine(raiz, "cloudflared.exe");
        info.EnvironmentVariables["PUBLIC_DIR"] = Path.Combine(raiz, "app", "public");
        info.EnvironmentVariables["PORT"] = puerto;
        // The process handle is not kept. Shutdown goes through the HTTP endpoint, or through the
        // pid file in MatarServidor.
        Process.Start(info);
    }

    bool RespondeLocal() { return RespondeUrl("http://127.0.0.1:" + puerto + "/health"); }

    static bool RespondeUrl(string url)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            // Each probe waits at most 1.2 s. A timeout, refusal or non-200 status all count as
            // not ready.
            req.Timeout = 1200;
            using (var resp = (HttpWebResponse)req.GetResponse())
                return resp.StatusCode == HttpStatusCode.OK;
        }
        catch (Exception) { return false; }
    }

    Task<bool> EsperarServidorLocal()
    {
        return Task.Run(delegate()
        {
            // Makes up to 90 probes one second apart, so the wait lasts roughly 90 to 200 seconds
            // before it gives up.
            for (int i = 0; i < 90; i++)
            {
                if (RespondeLocal()) return true;
                Thread.Sleep(1000);
            }
            return false;
        });
    }

    Task<bool> EsperarUrl(string baseUrl)
    {
        string health = baseUrl.TrimEnd('/') + "/health";
        return Task.Run(delegate()
        {
            // The remote server gets a shorter window: 20 probes 500 ms apart, about 10 to 34
            // seconds in all.
            for (int i = 0; i < 20; i++)
            {
                if (RespondeUrl(health)) return true;
                Thread.Sleep(500);
            }
            return false;
        });
    }

    void Traer()
    {
        // ShowInTaskbar is turned back on because Ocultar removes the taskbar entry.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    void Ocultar()
    {
        Hide();
        ShowInTaskbar = false;
        if (avisoMostrado) return;
        avisoMostrado = true;
        bandeja.ShowBalloonTip(2500, "Credicont",
            "Sigue abierto en el área de notificaciones. Para cerrarlo, use Salir.", ToolTipIcon.Info);
    }

    void CerrarDelTodo()
    {
        // Set first, so OnFormClosing lets the close through and the watcher thread stops on its
        // next wake.
        salir = true;
        if (!modoCliente)
        {
            try
            {
                // Only in server mode; a LAN server is never stopped from here. If the request
                // fails or takes over 4 s, the process whose id is in api.pid is killed instead.
                var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + puerto + "/sistema/cerrar");
                req.Method = "POST";
                req.Timeout = 4000;
                req.ContentLength = 0;
                using (req.GetResponse()) { }
            }
            catch (Exception) { MatarServidor(); }
        }
        bandeja.Visible = false;
        Application.Exit();
    }

    void MatarServidor()
    {
        string pid = Path.Combine(datos, "api.pid");
        if (!File.Exists(pid)) return;
        int id;
        // An empty, non-numeric or non-positive id leaves every process alone.
        if (!int.TryParse(File.ReadAllText(pid).Trim(), out id) || id <= 0) return;
        try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // la X oculta a la bandeja.
        if (!salir && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Ocultar();
            return;
        }
        bandeja.Visible = false;
        base.OnFormClosing(e);
    }
}
