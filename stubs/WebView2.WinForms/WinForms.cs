/*
 * Stand-in for the WebView2 WinForms control, with only the members that ZalneraStation uses: an
 * address box, where the user types an address and presses Enter, over the text of the page.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly TextBox address = new TextBox { Dock = DockStyle.Top };
        readonly TextBox page = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            Controls.Add(page);
            Controls.Add(address);
            address.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter && CoreWebView2 != null) CoreWebView2.Navigate(address.Text);
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment);
                CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    address.Text = CoreWebView2.Source;
                    page.Text = CoreWebView2.Page;
                };
            }
            return Task.FromResult(0);
        }
    }
}
