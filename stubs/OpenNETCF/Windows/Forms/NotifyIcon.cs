// Stand-in for OpenNETCF.Windows.Forms.NotifyIcon, the phone's tray icon: a component that
// keeps its Text and shows nothing.
namespace OpenNETCF.Windows.Forms
{
	public class NotifyIcon : System.ComponentModel.Component
	{
		public string Text { get; set; }
	}
}
