// Stand-in for OpenNETCF.Windows.Forms.WebBrowser, the phone's HTML view. No renderer is
// rebuilt: a read-only, multi-line, scrolling text box that shows DocumentText as text.
namespace OpenNETCF.Windows.Forms
{
	public class WebBrowser : System.Windows.Forms.TextBox
	{
		public WebBrowser()
		{
			Multiline = true;
			ReadOnly = true;
			ScrollBars = System.Windows.Forms.ScrollBars.Both;
		}

		public string DocumentText
		{
			get { return Text; }
			set { Text = value; }
		}

		public System.Uri Url { get; set; }
	}
}
