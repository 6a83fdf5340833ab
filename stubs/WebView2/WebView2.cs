// SUSTITUTO (stand-in) del control WebView2 de Microsoft, para compilar y correr fuera de Windows,
// donde el cargador del paquete real (WebView2Loader.dll) no existe. No es un navegador: trae la
// página por HTTP y muestra su texto. Solo tiene los miembros que usa src/desktop/Programa.cs.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public bool Handled { get; set; }
        public string Uri { get; private set; }
    }

    public class CoreWebView2
    {
        readonly Action<string> navegar;

        internal CoreWebView2(Action<string> navegar) { this.navegar = navegar; }

        // la página que pide otra ventana; aquí solo la lanzaría un renderizador real.
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri) { navegar(uri); }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Unlike the real control, which derives from Control, this one is a read-only TextBox, so
    /// Text holds the downloaded page or the error message and the tests read it.
    /// </summary>
    public class WebView2 : TextBox
    {
        Uri fuente;

        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Navegar);
            // Returns an already completed task and never reads CreationProperties, so
            // UserDataFolder is ignored; the real control starts its browser asynchronously and
            // uses that folder.
            return Task.CompletedTask;
        }

        public Uri Source
        {
            get { return fuente; }
            set { Navegar(value.ToString()); }
        }

        async void Navegar(string uri)
        {
            fuente = new Uri(uri);
            try
            {
                using (var cliente = new WebClient { Encoding = Encoding.UTF8 })
                    Text = await cliente.DownloadStringTaskAsync(fuente);
            }
            catch (WebException ex)
            {
                Text = ex.Message;
            }
        }
    }
}
