/*
 * Keeps a running total of outgoing call time for the current and previous billing period and
 * shows it as an HTML page in an embedded browser. On load and then on each timer tick, policz
 * reads the phone's call log and appends any call not yet stored to an XML file in the Personal
 * folder, matching calls by start-time text. It then sums outgoing call durations clipped to the
 * period bounds. The period start day and the check interval in minutes live in a registry key,
 * and ToLog writes progress markers to a log file whose writer w is opened in MainForm_Load before
 * the first policz.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenNETCF.Phone;
using OpenNETCF.Phone.Sms;

using System.IO;
using OpenNETCF.Win32;
using OpenNETCF;
using System.Net;
using System.Text;
using OpenNETCF.Windows.Forms;
using System.Xml;


namespace Taryfikator
{
	public class MainForm : System.Windows.Forms.Form
	{
		#region kontrolki
		private OpenNETCF.Windows.Forms.WebBrowser webBrowser1;
		private OpenNETCF.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MainMenu mainMenu1;
		#endregion kontrolki

		#region implementacja
		/// <summary>
		/// Registry path under LocalMachine that holds the two settings read by RozpoczecieOkresu
		/// and CzestoscSprawdzania.
		/// </summary>
		private const string kkey = @"SOFTWARE\Systemy\Taryfikator";
		OpenNETCF.Win32.RegistryKey reg;

		/// <summary>
		/// Element names in the XML call store: each stored call is an idPolaczenie element holding
		/// start, type, end, number and name children.
		/// </summary>
		const string idPolaczenie = "połączenie";
		const string idRozpoczecie = "rozpoczęcie";
		const string idRodzaj = "rodzaj";
		const string idZakonczenie = "zakończenie";
		const string idNumer = "numer";
		const string idNazwa = "nazwa";
		const string idSiecNr = "siecnumer";
		const string idSiecNazwa = "siecnazwa";

		/// <summary>
		/// Shared by every ToLog call so that each log entry shows the milliseconds elapsed since
		/// the previous entry.
		/// </summary>
		public static int LastTickCount = Environment.TickCount;

		public System.IO.StreamWriter w;

		public class Log 
		{
			public Log() 
			{
			}

		}

		/// <summary>
		/// Call count and newest start time from the previous policz run; the -1 start value means
		/// the first run never takes the unchanged-log shortcut.
		/// </summary>
		long LastCount = -1;
		DateTime LastTime = DateTime.Now;

		public MainForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.webBrowser1 = new OpenNETCF.Windows.Forms.WebBrowser();
			this.notifyIcon1 = new OpenNETCF.Windows.Forms.NotifyIcon();
			this.timer1 = new System.Windows.Forms.Timer();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add(this.menuItem2);
			this.mainMenu1.MenuItems.Add(this.menuItem1);
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "&Ustaw";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "&Wyłącz";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// webBrowser1
			// 
			this.webBrowser1.Location = new System.Drawing.Point(16, 8);
			this.webBrowser1.Size = new System.Drawing.Size(200, 248);
			this.webBrowser1.Text = "webBrowser1";
			this.webBrowser1.Url = null;
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Text = "";
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 300000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// MainForm
			// 
			this.Controls.Add(this.webBrowser1);
			this.Menu = this.mainMenu1;
			this.Text = "Taryfikator";
			this.Load += new System.EventHandler(this.MainForm_Load);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main() 
		{
			Application.Run(new MainForm());
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			// Opens the key writable; if it is missing, it is created and opened again, so reg is
			// set before any setting is read.
			reg = OpenNETCF.Win32.Registry.LocalMachine.OpenSubKey(kkey, true);
			if (reg == null) 
			{
				OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey(kkey);
				reg = OpenNETCF.Win32.Registry.LocalMachine.OpenSubKey(kkey, true);
			}
			// Must follow the registry setup because the property reads reg; with the default of
			// 30 minutes this gives 1,800,000 ms, replacing the designer's 300000.
			timer1.Interval = CzestoscSprawdzania * 1000 *  60 ;

			string aSciezka = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.Personal) + @"\Połączenia telefoniczne.log";
			// AppendText keeps earlier sessions' entries in the log.
			w = File.AppendText( aSciezka ) ;
			ToLog( "---- rozpoczęcie", w ) ;

			webBrowser1.Bounds = System.Windows.Forms.Screen.PrimaryScreen.Bounds;

			policz();
		}

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		private void RegWrite(string key, object val) 
		{
			reg.SetValue(key, val);
		}

		/// <summary>
		/// When the value is absent, the default is stored and then read back, so later reads and
		/// the settings dialog see a persisted value.
		/// </summary>
		private object RegReadDefault(string key, object val) 
		{
			if (reg.GetValue(key) == null) 
			{
				reg.SetValue(key, val);
			}
			return reg.GetValue(key);
		}

		public int RozpoczecieOkresu
		{
			get
			{
				// The default 1 makes each billing period begin on the 1st of the month.
				return (int)RegReadDefault( "rozpoczecieokresu", 1 );
			}
			set
			{
				RegWrite("rozpoczecieokresu", value );
			}
		}

		public int CzestoscSprawdzania
		{
			get
			{
				return (int)RegReadDefault( "czestoscsprawdzania", 30 );
			}
			set
			{
				RegWrite("czestoscsprawdzania", value );
			}
		}

		/// <summary>
		/// Each entry starts on a new line with the elapsed ticks, and the flush puts it on disk at
		/// once.
		/// </summary>
		public static void ToLog( string logMessage, System.IO.TextWriter w ) 
		{
			w.Write("\r\n{0} : {1}", Environment.TickCount - LastTickCount, logMessage )  ;
			LastTickCount = Environment.TickCount;
			w.Flush();  
		}

		/// <summary>
		/// Both values stay empty when the reply lacks a label.
		/// </summary>
		private void PobierzInfoONumerze(string anumer, out string anumersieci, out string anazwasieci )
		{
			anumersieci = "";
			anazwasieci = "";
			//utwórz obiekt żądania
			HttpWebRequest httpWR;
			httpWR = (HttpWebRequest)WebRequest.Create(@"http://is.eranet.pl/updir/era.cgi?msisdn="+anumer);

			//pobierz odpowiedź
			HttpWebResponse httpWResp;
			httpWResp = (HttpWebResponse)httpWR.GetResponse();

			try
			{
				//utwórz strumień dla danych otrzymanych z serwera
				Stream receiveStream = httpWResp.GetResponseStream();
				
				//utwórz obiekt kodujący dla znaków
				System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");

				StreamReader readStream = new StreamReader( receiveStream, encode );
				char[] tekst = new char[2560] ;
				int i=readStream.Read( tekst, 0, tekst.Length);
				string gotowytekst = new string( tekst, 0, i );

				int j  = gotowytekst.LastIndexOf ("</td><tr><td><b>Kod sieci:</b></td><td>") ;
				if( j == -1 )
					return ;
				gotowytekst = gotowytekst.Remove(0, j + "</td><tr><td><b>Kod sieci:</b></td><td>".Length );
				j   = gotowytekst .IndexOf( '<') ;
				anumersieci = gotowytekst.Substring(0, j);

				j  = gotowytekst .LastIndexOf ("</td><tr><td><b>Operator:</b></td><td>") ;
				if( j == -1 )
					return ;
				gotowytekst = gotowytekst.Remove(0, j + "</td><tr><td><b>Operator:</b></td><td>".Length );
				j   = gotowytekst .IndexOf( '<') ;
				anazwasieci = gotowytekst.Substring(0, j);

				//zamknij strumień
				receiveStream.Close();
			}
			finally
			{
				//zamknij odpowiedź
				httpWResp.Close();
			}
		}

		private string CzystyNumer(string anumer) 
		{
			string result = "";
			for (int i = 0; i < anumer.Length; i++) 
			{
				if (anumer[i] == '0' || anumer[i] == '1' || anumer[i] == '2' || anumer[i] == '3'
					|| anumer[i] == '4' || anumer[i] == '5' || anumer[i] == '6' || anumer[i] == '7'
					|| anumer[i] == '8' || anumer[i] == '9') 
				{
					result += anumer[i];
				}
			}
			return result;
		}

		private void policz()
		{
			// wczytujemy callvog
			ToLog("callog przed", w);
			CallLog aLog = new CallLog();
			ToLog("callog po", w);

			// With an empty call log the method returns early and the page keeps its previous
			// content.
			if( aLog.Count <= 0 )
				return ;

			// Skips all work when the count and the newest call's start time match the last run.
			if( aLog.Count == LastCount && aLog[aLog.Count - 1].StartTime == LastTime )
				return ;
			LastCount = aLog.Count;
			LastTime = aLog[ aLog.Count - 1 ].StartTime ;

			// potem XMLa
			string aSciezka = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.Personal) + @"\Połączenia telefoniczne.xml";
			XmlDocument xml = new XmlDocument();
			// With no resolver, loading the file fetches no external resources.
			xml.XmlResolver = null;
			bool nieZapisywac = false;
			try 
			{
				ToLog("load przed", w);
				xml.Load(aSciezka);
				ToLog("load po", w);
			} 
			catch 
			{
				// A missing or unparsable file falls back to an empty root, so the rest of the
				// method always has a DocumentElement.
				xml.LoadXml("<połączenia></połączenia>");
				// True only when the file exists but could not be parsed. The save below is then
				// skipped, so an unreadable file is never overwritten with a document holding only
				// the current call log.
				nieZapisywac = File.Exists(aSciezka);
			}

			// potem sobie liczymy
			long aTimeTyle = 0, aTimeTylePoprzednio = 0;
			// liczymy aż do różnicy >
			DateTime aDataStart = DateTime.Now.Date, aDataStartPop ;
			// Moves to this month's start day, for example the 15th with a start day of 20 gives
			// the 20th; that is after today, so it steps back to the 20th of the previous month.
			// On the 25th the same setting gives the 20th of this month.
			aDataStart = aDataStart.AddDays( -aDataStart.Day + RozpoczecieOkresu );
			if( aDataStart > DateTime.Now.Date )
				aDataStart = aDataStart.AddMonths( -1 );
			aDataStartPop = aDataStart.AddMonths( -1 );

			bool zmiana = false;
			// Notes shown above the totals when saving or counting failed.
			string bledy = "";
			try 
			{
                ToLog("lista rozp przed", w);
				// Calls are matched by their start-time text, and lenLista is re-read for each log
				// entry, so calls appended earlier in this loop are also found and a repeated
				// entry is not added twice.
				XmlNodeList aListaZapisanychPolaczen = xml.GetElementsByTagName( idRozpoczecie );
                ToLog("lista rozp po", w);

                for (int i = 0; i < aLog.Count; i++)
                {
                	// Keeps the UI responsive during the nested linear search, which compares each
                	// log entry with every stored call.
                	Application.DoEvents();
                    ToLog( string.Format("szuk {0}/{1}/{2} przed", i, aLog.Count, aListaZapisanychPolaczen.Count ), w ) ;
                    int lenLista = aListaZapisanychPolaczen.Count;
				    int k = 0;
				    bool szukajZnaleziono = false;
                    while ((k < lenLista) && (!szukajZnaleziono))
                    {
                    	XmlNode a = aListaZapisanychPolaczen[k];
						// Uses the same ToString format as the one written below, so the match
						// depends on the device's date format staying the same.
						szukajZnaleziono = a.InnerText == aLog[i].StartTime.ToString();
                        k++;
                    }
                    ToLog("szuk {0} po", w);

                    if (!szukajZnaleziono) 
                    {
						zmiana = true;
						XmlElement pElem = xml.CreateElement( idPolaczenie );
						XmlElement aElem = xml.CreateElement( idRozpoczecie );
						aElem.InnerText = aLog[i].StartTime.ToString() ;
						pElem.AppendChild( aElem );
						aElem = xml.CreateElement( idRodzaj );
						aElem.InnerText = aLog[i].CallType.ToString();
						pElem.AppendChild( aElem );
						aElem = xml.CreateElement( idZakonczenie );
						aElem.InnerText = aLog[i].EndTime.ToString() ;
						pElem.AppendChild( aElem );
						aElem = xml.CreateElement( idNumer );
						aElem.InnerText = aLog[i].Number;
						pElem.AppendChild( aElem );
						aElem = xml.CreateElement( idNazwa );
						aElem.InnerText = aLog[i].Name ;
						pElem.AppendChild( aElem );
						xml.DocumentElement.AppendChild( pElem );
					}
				}

				// Writes only when at least one call was added and the file was not an unreadable
				// existing one.
				if( !nieZapisywac && zmiana) 
				{
					try 
					{
						ToLog( "save przed", w ) ;
						xml.Save(aSciezka);
						ToLog( "save po", w ) ;
					}
					catch 
					{
						bledy = "<p>Nie udało się zapisać połączeń.</p>";
					}
				}

                ToLog("lista polaczen przed", w);
				XmlNodeList aListaPolaczen = xml.GetElementsByTagName( idPolaczenie );
                ToLog("lista polaczen po", w);
				// Totals cover every stored call, not just the current log. A missing start or end
				// element leaves that value at the current time, and a missing type leaves acType
				// null, so the call is not counted.
				foreach (XmlNode aPolaczenie in aListaPolaczen) 
				{
					string acType = null ;
					DateTime aStart = DateTime.Now, aEnd = DateTime.Now;
					foreach (XmlNode aElement in aPolaczenie.ChildNodes) 
					{
						switch (aElement.Name) 
						{
							case idRozpoczecie:
								aStart = DateTime.Parse( aElement.InnerText );
								break;
							case idZakonczenie:
								aEnd = DateTime.Parse( aElement.InnerText ) ;
								break;
							case idRodzaj:
								acType = aElement.InnerText ;
								break;
						}
					}

					// The type is compared as enum text, the same form stored when the call was
					// added.
					if (acType == CallType.Outgoing.ToString()) 
					{
						// Current period: any call ending at or after aDataStart counts, with its
						// start clipped. For example, a call from 10 s before aDataStart to 50 s
						// after adds 50 here.
						if (aEnd.CompareTo( aDataStart ) >= 0) 
						{
							// aStart stays as it is for the previous period below.
							DateTime aStartBiez = aStart;
							if( aStartBiez < aDataStart ) 
								aStartBiez = aDataStart ;
							aTimeTyle += (long) ( aEnd - aStartBiez ).TotalSeconds;
						}
						// A call overlapping the previous period is clipped to [aDataStartPop,
						// aDataStart). The straddling call above also adds 60 s here, its part
						// before the start, so no part of a call is counted twice.
						if (aEnd.CompareTo( aDataStartPop ) >= 0 && aStart.CompareTo( aDataStart ) < 0) 
						{
							if( aEnd > aDataStart ) 
								aEnd = aDataStart ;
							if( aStart < aDataStartPop ) 
								aStart = aDataStartPop ;

							// The same example call adds its 10 s before aDataStart here.
							aTimeTylePoprzednio += (long) ( aEnd - aStart ).TotalSeconds;
						}
					}

				}

                ToLog("lista polaczen koniec", w);
				xml = null;
			}
			catch 
			{
				// An error in parsing or traversal ends totalling early; the partial sums are
				// still shown together with this note.
				bledy += "<p>Zestawienie niepełne: nie udało się przeglądnąć wszystkich połączeń.</p>";
			}

			string aSK = "" ;

			if( true ) 
			{
				// pobiór numeru skąd dzwoniono
				try 
				{
					// Reads the device's own number. On failure, a placeholder escaped for HTML is
					// shown instead.
					Sms anSMS = new Sms() ;
					aSK = anSMS.PhoneNumber.Address ;
				}
				catch
				{
					aSK = "&lt;Brak&gt;" ;
				}
			}

			// Seconds are shown as minutes:seconds, for example 125 s as {1}=2 and {6:00}=05,
			// giving "2:05". {9} counts the days from today to the next period start, and {0} and
			// {2} are not used in the text.
			webBrowser1.DocumentText = string.Format(
				"<html>" +
				"<body>" +

				"Wydzwoniono z numeru {8}" +
				"<hr>{10}" +

				"w poprzednim okresie rozliczeniowym {4}..{5}<br>" +
				"<p color=\"red\"><b>{1}:{6:00}</b> sekund</p>" +

				"<hr>w bieżącym okresie rozliczeniowym<br>" +
				"<p color=\"red\"><b>{3}:{7:00}</b> sekund</p>" +

				"Do końca bieżącego okresu<p color=\"red\"><b>{9}</b> dni</p>" +

				"</body>" +
				"</html>",
				aTimeTylePoprzednio, aTimeTylePoprzednio / 60,
				aTimeTyle, aTimeTyle / 60,
				aDataStartPop.ToShortDateString(), aDataStart.ToShortDateString(),
				aTimeTylePoprzednio % 60,
				aTimeTyle % 60,
				aSK,
				( aDataStart.AddMonths( 1 ) - DateTime.Now.Date ).Days,
				bledy
				);

			aLog = null ;
		}

		private void timer1_Tick(object sender, System.EventArgs e)
		{
			try 
			{
				// Disabling the timer while policz runs keeps its DoEvents calls from letting
				// another tick start a second run. The finally block turns the timer back on even
				// after an exception.
				timer1.Enabled = false;
				policz();
			}
			finally 
			{
				timer1.Enabled = true;
			}
		}

		void Info1(string s)
		{
			RegulaForm f = new RegulaForm();
			f.ShowDialog();
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			Form2 f = new Form2();
			// The dialog opens with the stored values. On OK they are written to the registry and
			// the interval is recomputed, and a new start day takes effect at the next policz.
			f.numericUpDown1.Value = RozpoczecieOkresu;
			f.CzestNud.Value = CzestoscSprawdzania ;
			if (f.ShowDialog() == DialogResult.OK) 
			{
				RozpoczecieOkresu = (int) f.numericUpDown1.Value;
				CzestoscSprawdzania = (int) f.CzestNud.Value;
				timer1.Interval = CzestoscSprawdzania * 1000 *  60 ;
			}
		}
		#endregion 
	}
}
