// Stand-in for Microsoft.Web.WebView2.WinForms, the Edge WebView2 browser control, which runs on
// Windows only. Same assembly name and version, not strong-named, only the members that ValbeNia
// calls. It shows no page: it paints its background and, in small grey text, the address it shows,
// so a screenshot tells which view loaded what.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.NavigationCompleted += (s, e) => Invalidate();
            }
            return Task.FromResult(true);
        }

        public Uri Source
        {
            set { CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(DefaultBackgroundColor);
            if (CoreWebView2 != null && CoreWebView2.Source != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Source, Font, new Point(4, 4), Color.Gray, TextFormatFlags.NoPrefix);
        }
    }
}
