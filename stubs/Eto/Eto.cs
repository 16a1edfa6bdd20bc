// Stand-in for Eto.Forms (the cross-platform UI toolkit Rhino 8 hosts panels with): only the members LagPanel uses.
// Headless: the WebView loads local pages by name, hands the page's navigations from the host to its handlers and
// prints the scripts the page would run; the file dialogs ask for a file name on the host's command line.
using System.Collections.ObjectModel;

namespace Eto.Drawing
{
    public struct Size
    {
        public Size(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

namespace Eto.Forms
{
    public class Control : IDisposable
    {
        public Eto.Drawing.Size Size { get; set; }
        public virtual void Dispose() { }
    }

    public class Panel : Control
    {
        public Control Content { get; set; }
    }

    public class Window : Panel { }

    public class WebViewLoadingEventArgs : EventArgs
    {
        public WebViewLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public class WebViewLoadedEventArgs : EventArgs
    {
        public WebViewLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebView : Control
    {
        private Uri _url;
        private bool _loadPending;
        private EventHandler<WebViewLoadedEventArgs> _loaded;

        public WebView() { Current = this; }

        /// <summary>The open web view, to which the host hands the page's navigations.</summary>
        public static WebView Current { get; private set; }

        public event EventHandler<WebViewLoadingEventArgs> DocumentLoading;

        // The page finishes loading after the code that set Url has subscribed, as with a real browser.
        public event EventHandler<WebViewLoadedEventArgs> DocumentLoaded
        {
            add { _loaded += value; if (_loadPending) Load(); }
            remove { _loaded -= value; }
        }

        public Uri Url
        {
            get => _url;
            set { _url = value; _loadPending = true; if (_loaded != null) Load(); }
        }

        private void Load()
        {
            _loadPending = false;
            if (_url != null && _url.IsFile && File.Exists(_url.LocalPath))
                _loaded?.Invoke(this, new WebViewLoadedEventArgs(_url));
            else
                Console.WriteLine("[panel] cannot load " + _url);
        }

        /// <summary>A navigation from the page (a click on a link): the handlers may cancel it, otherwise the page goes there.</summary>
        public void Navigate(Uri uri)
        {
            var e = new WebViewLoadingEventArgs(uri);
            DocumentLoading?.Invoke(this, e);
            if (!e.Cancel)
                Url = uri;
        }

        /// <summary>Shows the script the page would run, on one line.</summary>
        public string ExecuteScript(string script)
        {
            Console.WriteLine("[panel] " + script.Replace("\r", "").Replace('\n', ' '));
            return "";
        }

        public override void Dispose()
        {
            _loaded = null;
            DocumentLoading = null;
            if (Current == this)
                Current = null;
        }
    }

    public enum DialogResult { None, Ok, Cancel }

    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions) { Name = name; Extensions = extensions; }
        public string Name { get; }
        public string[] Extensions { get; }
    }

    public abstract class FileDialog
    {
        public string Title { get; set; }
        public string FileName { get; set; }
        public Collection<FileFilter> Filters { get; } = new Collection<FileFilter>();

        /// <summary>Asks for the file name on the command line; an empty line or the end of input cancels.</summary>
        public DialogResult ShowDialog(Window parent)
        {
            var filters = string.Join(", ", Filters.Select(f => f.Name + " " + string.Join(";", f.Extensions)));
            Console.WriteLine($"{Title} [{filters}] file name (empty to cancel):");
            var line = Console.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line))
                return DialogResult.Cancel;
            FileName = Path.GetFullPath(line);
            return DialogResult.Ok;
        }
    }

    public class SaveFileDialog : FileDialog { }

    public class OpenFileDialog : FileDialog { }
}
