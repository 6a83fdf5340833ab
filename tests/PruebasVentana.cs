/*
 * Drives the desktop window class Ventana through xUnit facts, reaching its private fields and
 * methods by reflection and pumping the WinForms message loop while polling for results. Each
 * instance points XDG_DATA_HOME at a fresh temporary folder and clears CREDICONT_SERVER; the facts
 * then expect the window's files under <temp>/Credicont/datos. Dispose releases every window made,
 * kills the process named in api.pid, restores both variables and deletes the folder. Client-mode
 * facts serve pages from a local HttpListener on a free port, while server-mode facts run an
 * install script and check the backend on port 8082.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Cada prueba usa su propia <raíz> bajo un XDG_DATA_HOME temporal.
public sealed class PruebasVentana : IDisposable
{
    /// <summary>
    /// Health address of the server-mode backend; after CerrarDelTodo it must stop answering.
    /// </summary>
    const string Salud = "http://127.0.0.1:8082/health";
    /// <summary>
    /// Captured at construction so Dispose can put back the process's previous value, null
    /// included.
    /// </summary>
    readonly string xdgPrevio = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    readonly string temporal = Path.Combine(Path.GetTempPath(), "credicont-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every window built through Nueva lands here, so Dispose releases it even when an assertion
    /// failed midway.
    /// </summary>
    readonly List<Ventana> ventanas = new List<Ventana>();

    public PruebasVentana()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temporal);
        // Clearing it means each fact starts in server mode unless it sets an address itself, so a
        // value left by AbrirCliente cannot leak into the next fact.
        Environment.SetEnvironmentVariable("CREDICONT_SERVER", null);
    }

    /// <summary>
    /// For example /tmp/credicont-&lt;32 hex&gt;/Credicont/datos, where cliente.json and api.pid
    /// are expected.
    /// </summary>
    string Datos { get { return Path.Combine(temporal, "Credicont", "datos"); } }

    public void Dispose()
    {
        foreach (var v in ventanas)
        {
            // el ícono de bandeja se quita en este hilo; su finalizador, en otro, traba a Mono
            ((NotifyIcon)Campo(v, "bandeja")).Dispose();
            v.Dispose();
        }
        // A backend started by server mode leaves its pid here; it is killed with up to 5 s of
        // waiting before the folder is removed, and a missing process or unparsable file is
        // ignored.
        string pid = Path.Combine(Datos, "api.pid");
        if (File.Exists(pid))
        {
            try
            {
                var p = Process.GetProcessById(int.Parse(File.ReadAllText(pid).Trim()));
                p.Kill();
                p.WaitForExit(5000);
            }
            catch (Exception) { }
        }
        Environment.SetEnvironmentVariable("CREDICONT_SERVER", null);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgPrevio);
        Directory.Delete(temporal, true);
    }

    Ventana Nueva()
    {
        var v = new Ventana();
        ventanas.Add(v);
        return v;
    }

    Ventana Abrir()
    {
        var v = Nueva();
        v.Show();
        return v;
    }

    static object Campo(object o, string nombre)
    {
        // GetField returns null for an unknown name, so a misspelled field surfaces as a
        // NullReferenceException here.
        return o.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    static void Llamar(object o, string nombre, params object[] argumentos)
    {
        // Exceptions thrown by the called method arrive wrapped in TargetInvocationException.
        o.GetType().GetMethod(nombre, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, argumentos);
    }

    static bool Esperar(Func<bool> condicion, int milisegundos)
    {
        // The condition is tested before the clock, so it runs at least once; Esperar(() => false,
        // 300) therefore just pumps messages for about 300 ms.
        var reloj = Stopwatch.StartNew();
        while (!condicion())
        {
            if (reloj.ElapsedMilliseconds > milisegundos) return false;
            // DoEvents lets timers, dialogs and async continuations posted to this UI thread run
            // while the test waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }

    static int PuertoLibre()
    {
        // Port 0 lets the OS pick a free loopback port; stopping the listener right away leaves
        // that port free again, though only until something else takes it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    // la misma consulta que usa la ventana
    static bool Responde(string url)
    {
        // Uses the window's own private static check so reachability is judged exactly as the
        // window judges it.
        return (bool)typeof(Ventana).GetMethod("RespondeUrl", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { url });
    }

    // Servidor LAN de prueba en 127.0.0.1: contesta "página <ruta>".
    sealed class ServidorLan : IDisposable
    {
        readonly HttpListener oyente = new HttpListener();
        /// <summary>
        /// Field initializers run before the constructor body, so the address is fixed before its
        /// prefix is registered.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + PuertoLibre();

        public ServidorLan()
        {
            // HttpListener requires prefixes that end with "/".
            oyente.Prefixes.Add(Url + "/");
            oyente.Start();
            // Answers each request with "página " plus its path, e.g. GET /otra gives "página
            // /otra"; once Dispose closes the listener GetContext throws and the empty catch ends
            // the loop.
            Task.Run(delegate()
            {
                try
                {
                    while (true)
                    {
                        var c = oyente.GetContext();
                        byte[] cuerpo = Encoding.UTF8.GetBytes("página " + c.Request.Url.AbsolutePath);
                        c.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            });
        }

        public void Dispose() { oyente.Close(); }
    }

    Ventana AbrirCliente(ServidorLan servidor)
    {
        Environment.SetEnvironmentVariable("CREDICONT_SERVER", servidor.Url.Substring("http://".Length));
        var v = Abrir();
        Assert.True(Esperar(() => v.Text == "CREDICONT | Cliente LAN · " + servidor.Url, 20000), v.Text);
        return v;
    }

    void Instalar()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "instalar.sh"))) dir = Path.GetDirectoryName(dir);
        Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(dir, "stubs", "instalar.sh") + "\"")
            { UseShellExecute = false }).WaitForExit();
    }

    [Fact]
    public void ModoCliente_MuestraLaPaginaDelServidor()
    {
        using (var servidor = new ServidorLan())
        {
            var vista = (WebView2)Campo(AbrirCliente(servidor), "vista");
            // The window navigates to its base address with a trailing slash.
            Assert.Equal(new Uri(servidor.Url + "/"), vista.Source);
            Assert.True(Esperar(() => vista.Text == "página /", 5000), vista.Text);
        }
    }

    [Fact]
    public void ModoCliente_SinServidorLoDice()
    {
        string url = "http://127.0.0.1:" + PuertoLibre();
        Environment.SetEnvironmentVariable("CREDICONT_SERVER", url);
        var v = Abrir();
        var aviso = (Label)Campo(v, "aviso");
        Assert.True(Esperar(() => aviso.Text.StartsWith("No se pudo conectar a " + url + "/"), 30000), aviso.Text);
        Assert.False(((WebView2)Campo(v, "vista")).Visible);
    }

    [Fact]
    public void NuevaVentanaSeAbreEnLaMismaVista()
    {
        using (var servidor = new ServidorLan())
        {
            var vista = (WebView2)Campo(AbrirCliente(servidor), "vista");
            var core = vista.CoreWebView2;
            var pedido = new CoreWebView2NewWindowRequestedEventArgs(servidor.Url + "/otra");
            // lo que haría el renderizador cuando la página pide otra ventana
            var evento = (Delegate)typeof(CoreWebView2)
                .GetField("NewWindowRequested", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(core);
            evento.DynamicInvoke(core, pedido);
            // The window's handler must claim the request and load its URI in the same view, which
            // the page text then confirms.
            Assert.True(pedido.Handled);
            Assert.True(Esperar(() => vista.Text == "página /otra", 5000), vista.Text);
        }
    }

    // Contesta los diálogos que abra la bandeja: escribe la URL, pulsa Guardar y cierra los avisos.
    static IDisposable ContestarDialogos(string url)
    {
        // A WinForms timer ticks on the UI thread even while Llamar blocks inside a modal dialog,
        // because the dialog pumps messages.
        var reloj = new System.Windows.Forms.Timer { Interval = 100 };
        reloj.Tick += delegate
        {
            foreach (Form f in Application.OpenForms)
            {
                // Handles only the first visible non-window form per tick; a form without a
                // TextBox is treated as a notice and closed.
                if (f is Ventana || !f.Visible) continue;
                var texto = f.Controls.OfType<TextBox>().FirstOrDefault();
                if (texto == null) { f.Close(); return; }
                texto.Text = url;
                ((Button)f.AcceptButton).PerformClick();
                return;
            }
        };
        reloj.Start();
        // Returned as IDisposable so the using block disposes the timer, ending the answers.
        return reloj;
    }

    [Fact]
    public void Bandeja_ModoClienteYModoServidor()
    {
        string cfg = Path.Combine(Datos, "cliente.json");
        var v = Nueva();
        // A blank address must not create the client configuration.
        using (ContestarDialogos(" ")) Llamar(v, "ConfigurarCliente");
        Assert.False(File.Exists(cfg));

        using (ContestarDialogos("127.0.0.1:9")) Llamar(v, "ConfigurarCliente");
        Assert.False(((NotifyIcon)Campo(v, "bandeja")).Visible);
        var cliente = Nueva();
        Assert.True((bool)Campo(cliente, "modoCliente"));
        Assert.Equal("http://127.0.0.1:9/", Campo(cliente, "urlBase"));

        // Going back to server mode makes the next window use the local backend on 8082.
        using (ContestarDialogos("")) Llamar(cliente, "VolverServidor");
        var servidor = Nueva();
        Assert.False((bool)Campo(servidor, "modoCliente"));
        Assert.Equal("http://127.0.0.1:8082/", Campo(servidor, "urlBase"));
    }

    [Fact]
    public void LaXOcultaYUnaSegundaCargaLaTrae()
    {
        Environment.SetEnvironmentVariable("CREDICONT_SERVER", "127.0.0.1:" + PuertoLibre());
        var v = Abrir();
        // Lets the window finish starting before it is closed.
        Esperar(() => false, 300);
        v.Close();
        Application.DoEvents();
        // Closing must only hide the window, not dispose it.
        Assert.False(v.Visible);
        Assert.False(v.IsDisposed);
        // las ventanas de pruebas anteriores también esperan la señal: se repite hasta que llegue a esta
        var mostrar = EventWaitHandle.OpenExisting(@"Local\CredicontMostrar");
        Assert.True(Esperar(() => mostrar.Set() && v.Visible, 5000));
    }

    [Fact]
    public void ModoServidor_ArrancaElBackendYMuestraSuPagina()
    {
        Instalar();
        var vista = (WebView2)Campo(Abrir(), "vista");
        // Up to 30 s for the installed backend to start and serve its page.
        Assert.True(Esperar(() => vista.Text.Contains("<h1>Credicont</h1>"), 30000), vista.Text);
        Assert.Equal(new Uri("http://127.0.0.1:8082/"), vista.Source);
        int pid = int.Parse(File.ReadAllText(Path.Combine(Datos, "api.pid")));
        Assert.False(Process.GetProcessById(pid).HasExited);
    }

    [Fact]
    public void Salir_EnModoServidorDetieneElBackend()
    {
        Instalar();
        var v = Abrir();
        // A Source means the window reached the backend and navigated.
        Assert.True(Esperar(() => ((WebView2)Campo(v, "vista")).Source != null, 30000));
        Llamar(v, "CerrarDelTodo");
        Assert.False(((NotifyIcon)Campo(v, "bandeja")).Visible);
        Assert.True(Esperar(() => !Responde(Salud), 5000));
    }

    [Fact]
    public void Salir_SinRespuestaTerminaElProcesoDeApiPid()
    {
        var v = Nueva();
        // A sleeping process listed in api.pid never answers health, so CerrarDelTodo must still
        // end it by pid within 5 s.
        var dormido = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        File.WriteAllText(Path.Combine(Datos, "api.pid"), dormido.Id.ToString());
        Llamar(v, "CerrarDelTodo");
        Assert.True(dormido.WaitForExit(5000));
    }
}
