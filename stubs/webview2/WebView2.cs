// Stand-in for the WebView2 WinForms control, whose browser runtime can't run under Mono: it has
// only the members MainForm uses and shows the page's address instead of the page.
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Label {
    Uri source;
    public WebView2(){TextAlign=ContentAlignment.MiddleCenter;}
    public Uri Source{get{return source;}set{source=value;Text=value.ToString();}}
  }
}
