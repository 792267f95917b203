/*
 * Reads the phone's call log on a timer, merges calls not yet stored into an XML file in the
 * Personal folder, and shows per-network totals of outgoing call seconds for the current and
 * previous billing periods in a browser control. Each timer tick calls policz, which does nothing
 * unless the log changed or a recount is forced. policz then matches log entries to stored calls
 * by start-time text, can look up each number's network code and operator over HTTP, saves the
 * document, and sums durations. Settings live in one registry key opened in Form1_Load. Form1_Load
 * must run before any registry-backed property is read. Diagnostic lines go through ToLog to one
 * shared writer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;

namespace Taryfikator
{
	public class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Registry path under HKLM that holds every setting. Form1_Load opens it for writing and
		/// creates it first if it is absent.
		/// </summary>
		private const string kkey = "SOFTWARE\\Systemy\\Taryfikator";
		/// <summary>
		/// Element names in the stored XML. Each połączenie element is one call whose children use
		/// the names below, and the summary switch in policz matches on these same strings.
		/// </summary>
		private const string idPolaczenie = "połączenie";
		private const string idRozpoczecie = "rozpoczęcie";
		private const string idRodzaj = "rodzaj";
		private const string idZakonczenie = "zakończenie";
		private const string idNumer = "numer";
		private const string idNazwa = "nazwa";
		private const string idSiecNr = "siecnumer";
		private const string idSiecNazwa = "siecnazwa";
		/// <summary>
		/// Shown as both network code and operator when a lookup fails. It is already HTML-escaped
		/// text, so HtmlTekst returns it unchanged rather than escaping it a second time.
		/// </summary>
		private const string idNieokreslony = "&lt;?&gt;";
		private OpenNETCF.Windows.Forms.WebBrowser webBrowser1;
		private OpenNETCF.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem SieciZInternetuMI;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem LogowanieMI;
		private System.Windows.Forms.MainMenu mainMenu1;
		/// <summary>
		/// Set in Form1_Load. RegReadDefault and RegWrite dereference it, so none of the
		/// registry-backed properties can be used before the form has loaded.
		/// </summary>
		private OpenNETCF.Win32.RegistryKey reg;
		private string NazwaLogu;
		/// <summary>
		/// Shared log writer. It stays null until logging is switched on, which is safe because
		/// ToLog only touches it when its flag argument is true.
		/// </summary>
		public StreamWriter w = null;

		public class Log
		{
		};

		/// <summary>
		/// Running total for one pair of network code (Id) and operator (Nazwa). Suma is in
		/// seconds.
		/// </summary>
		private class TSiecSuma
		{
			public string Nazwa = "";
			public string Id = "";
			public long Suma = 0;
		}

		/// <summary>
		/// Tick count at the previous log entry. Each entry records the milliseconds elapsed since
		/// the one before it, so the log shows how long each step took.
		/// </summary>
		public static int LastTickCount = System.Environment.TickCount;
		/// <summary>
		/// Writes only when ALogowanie is true, so callers pass the menu flag and w may be null
		/// whenever logging is off. It flushes after every line, so the file is current after each
		/// step.
		/// </summary>
		public static void ToLog(string logMessage, TextWriter w, bool ALogowanie)
		{
			if (ALogowanie)
			{
				w.Write("\r\n{0} : {1}", System.Environment.TickCount - LastTickCount, logMessage);
				LastTickCount = System.Environment.TickCount;
				w.Flush();
			};
		}

		/// <summary>
		/// LastCount and LastTime record the call log as it was at the last summary. The initial -1
		/// makes the first tick always run.
		/// </summary>
		private long LastCount = -1;
		private DateTime LastTime = DateTime.Now;

		public Form1()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.SieciZInternetuMI = new System.Windows.Forms.MenuItem();
			this.LogowanieMI = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.webBrowser1 = new OpenNETCF.Windows.Forms.WebBrowser();
			this.notifyIcon1 = new OpenNETCF.Windows.Forms.NotifyIcon();
			this.timer1 = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.Add( this.menuItem3 );
			this.mainMenu1.MenuItems.Add( this.menuItem1 );
			// 
			// menuItem3
			// 
			this.menuItem3.MenuItems.Add( this.menuItem2 );
			this.menuItem3.MenuItems.Add( this.SieciZInternetuMI );
			this.menuItem3.MenuItems.Add( this.LogowanieMI );
			this.menuItem3.Text = "Ustaw";
			// 
			// menuItem2
			// 
			this.menuItem2.Text = "&Program";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// SieciZInternetuMI
			// 
			this.SieciZInternetuMI.Text = "Sieci z internetu";
			this.SieciZInternetuMI.Click += new System.EventHandler(this.SieciZInternetuMI_Click);
			// 
			// LogowanieMI
			// 
			this.LogowanieMI.Text = "Logowanie";
			this.LogowanieMI.Click += new System.EventHandler(this.LogowanieMI_Click);
			// 
			// menuItem1
			// 
			this.menuItem1.Text = "&Wyłącz";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.Size = new System.Drawing.Size(240, 268);
			this.webBrowser1.TabIndex = 0;
			// 
			// notifyIcon1
			// 
			this.notifyIcon1.Text = "";
			// 
			// timer1
			// 
			this.timer1.Enabled = true;
			this.timer1.Interval = 10000;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// Form1
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.ClientSize = new System.Drawing.Size(240, 268);
			this.Controls.Add( this.webBrowser1 );
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Taryfikator";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout( false );

		}

		static void Main()
		{
			Application.Run(new Form1());
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
			// Opens the key for writing. If it is missing, it creates the key and opens it again.
			reg = OpenNETCF.Win32.Registry.LocalMachine.OpenSubKey(kkey, true);
			if (reg == null)
			{
				OpenNETCF.Win32.Registry.LocalMachine.CreateSubKey(kkey);
				reg = OpenNETCF.Win32.Registry.LocalMachine.OpenSubKey(kkey, true);
			}

			// Flags are stored as the strings "True" and "False". The first read writes the
			// default "False".
			SieciZInternetuMI.Checked = (string)RegReadDefault("siecizinternetu", System.Boolean.FalseString) == System.Boolean.TrueString;
			LogowanieMI.Checked = (string)RegReadDefault("logowanie", System.Boolean.FalseString) == System.Boolean.TrueString;

			// The log file lives in the Personal folder, beside the XML file of calls.
			NazwaLogu = OpenNETCF.EnvironmentEx.GetFolderPath(OpenNETCF.EnvironmentEx.SpecialFolder.Personal) + "\\Połączenia telefoniczne.log";

			// Opens in append mode, so lines from earlier runs are kept.
			if (LogowanieMI.Checked)
				w = File.AppendText(NazwaLogu);

			ToLog("---- rozpoczęcie", w, LogowanieMI.Checked);

			// Placeholder text until the first timer tick, which fires after 10 seconds.
			webBrowser1.DocumentText = "Za chwilę przeglądnę twoje połączenia...";
		}

		private void menuItem1_Click( object sender, System.EventArgs e )
		{
			this.Close();
		}

		private void RegWrite(string key, object val)
		{
			reg.SetValue(key, val);
		}

		/// <summary>
		/// Writes val when the key is missing, so a default becomes the persisted value on first
		/// read. Callers cast the result, so the stored type must match: integers for the two
		/// properties, strings for the flags.
		/// </summary>
		private object RegReadDefault(string key, object val)
		{
			if (reg.GetValue(key) == null)
				reg.SetValue(key, val);
			return reg.GetValue(key);
		}

		/// <summary>
		/// Day of the month on which a billing period starts, default 1. policz uses it to compute
		/// pocz.
		/// </summary>
		public int RozpoczecieOkresu
		{
			get { return (int)RegReadDefault("rozpoczecieokresu", 1); }
			set { RegWrite("rozpoczecieokresu", value); }
		}

		/// <summary>
		/// Registry-backed integer with default 30. It is read and written the same way as
		/// RozpoczecieOkresu.
		/// </summary>
		public int CzestoscSprawdzania
		{
			get { return (int)RegReadDefault("czestoscsprawdzania", 30); }
			set { RegWrite("czestoscsprawdzania", value); }
		}


		/// <summary>
		/// Scrapes a network code and operator name for a number from a web page, only when web
		/// lookups are switched on. Returns true only when both values were found. On false,
		/// ANumerSieci may still hold a code if only the operator was missing. Any exception, from
		/// the network or from parsing, yields false.
		/// </summary>
		private bool PobierzInfoONumerze(string ANumer, out string ANumerSieci, out string ANazwaSieci)
		{
			ANumerSieci = "";
			ANazwaSieci = "";
			bool wynik = SieciZInternetuMI.Checked;
			if (wynik)
			{
				System.Net.HttpWebResponse response = null;
				try
				{
					System.Net.HttpWebRequest request =
						(System.Net.HttpWebRequest)System.Net.WebRequest.Create(
						string.Format("http://is.eranet.pl/updir/era.cgi?msisdn={0}", ANumer));
					response =
						(System.Net.HttpWebResponse)request.GetResponse();

					System.IO.Stream receiveStream = response.GetResponseStream();

					System.Text.Encoding encode = System.Text.Encoding.GetEncoding("utf-8");

					StreamReader readStream = new StreamReader(receiveStream, encode);
					// A single Read of at most 2560 chars. Only the characters actually returned
					// are parsed, so anything beyond that block is never seen.
					char[] read = new char[256 * 10];
					int count = readStream.Read(read, 0, read.Length);
					string s = new string(read, 0, count);

					// This marker text on the page means the service has no data for the number.
					wynik = s.IndexOf("--- Brak danych ---") == -1;
					if (wynik)
					{
						// Takes the last occurrence of the label. The value is the text between
						// the label and the next '<'. For example, the label followed by
						// "ABC</td>" yields "ABC".
						int iPosA = s.LastIndexOf("</td><tr><td><b>Kod sieci:</b></td><td>");
						wynik = iPosA != -1;
						if (wynik)
						{
							s = s.Remove(0, iPosA + "</td><tr><td><b>Kod sieci:</b></td><td>".Length);
							iPosA = s.IndexOf('<');
							wynik = iPosA != -1;
							if (wynik)
							{
								ANumerSieci = s.Substring(0, iPosA);
								// Searched only in the text left after the code was cut off, so
								// the operator label must come after the code label on the page.
								iPosA = s.LastIndexOf("</td><tr><td><b>Operator:</b></td><td>");
								wynik = iPosA != -1;
								if (wynik)
								{
									s = s.Remove(0, iPosA + "</td><tr><td><b>Operator:</b></td><td>".Length);
									iPosA = s.IndexOf('<');
									wynik = iPosA != -1;
									if (wynik)
										ANazwaSieci = s.Substring(0, iPosA);
								}
							}
						}
					}
					receiveStream.Close();
				}
				catch
				{
					wynik = false;
				}
				finally
				{
					// Closing the response also closes its stream when reading failed.
					if (response != null)
						response.Close();
				}
			}
			return wynik;
		}

		/// <summary>
		/// Keeps only the digits, so "+1 (23) 45" becomes "12345". Empty input gives "".
		/// </summary>
		private string CzystyNumer(string anumer)
		{
			string result = "";
			for(int i=0; i<anumer.Length; i++)
				if (Char.IsDigit(anumer[i]))
					result += anumer[i];
			return result;
		}

		/// <summary>
		/// Escapes &amp;, &lt;, &gt; and " for the generated page. null gives "".
		/// </summary>
		private static string HtmlTekst(string s)
		{
			if (s == null)
				return "";
			if (s == idNieokreslony)
				return s;
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		/// <summary>
		/// Main pass: import new log entries, fill in network data, then build the summary page.
		/// AWymus forces a full pass even when the call log looks unchanged.
		/// </summary>
		private void policz(bool AWymus)
		{
			ToLog("callog przed", w, LogowanieMI.Checked);
			using(OpenNETCF.Phone.CallLog log = new OpenNETCF.Phone.CallLog())
			{
				ToLog("callog po", w, LogowanieMI.Checked);
				
				// Runs only when the log is non-empty and its count or the start time of its last
				// entry differs from the previous pass, or when forced.
				if (log.Count > 0 && 
					(log.Count != LastCount || AWymus || log[log.Count-1].StartTime != LastTime))
				{
					LastCount = log.Count;
					LastTime = log[log.Count-1].StartTime;
					string name = OpenNETCF.EnvironmentEx.GetFolderPath(OpenNETCF.EnvironmentEx.SpecialFolder.Personal) + "\\Połączenia telefoniczne.xml";
					XmlDocument xml = new XmlDocument();
					// nieZapisywac stays true when the file exists but cannot be loaded. The pass
					// then works on an empty document and never saves, so the unreadable file is
					// not overwritten.
					bool nieZapisywac = false;
					try
					{
						ToLog("load przed", this.w, LogowanieMI.Checked);
						xml.Load(name);
						ToLog("load po", this.w, LogowanieMI.Checked);
					}
					catch
					{
						// Both a missing file and a broken file end here with an empty root
						// element.
						xml.LoadXml("<połączenia></połączenia>");
						nieZapisywac = File.Exists(name);
					}
					#region zestawienie
					TSiecSuma[] TablSiecSuma = new TSiecSuma[0];
					TSiecSuma[] TablSiecSumaPop = new TSiecSuma[0];

					// Moves to day RozpoczecieOkresu of this month, and goes back one month if
					// that day is still ahead. Example with start day 15: on the 10th the date
					// becomes the 15th of this month, which is later than today, so the 15th of
					// last month is used. On the 20th it stays the 15th of this month.
					DateTime pocz = DateTime.Now.Date;
					pocz = pocz.AddDays(-pocz.Day + RozpoczecieOkresu);
					if (pocz > DateTime.Now.Date)
						pocz = pocz.AddMonths(-1);
					// Start of the previous period, one month before pocz. The previous period
					// runs from poczPop to pocz.
					DateTime poczPop = pocz.AddMonths(-1);
					#endregion zestawienie

					bool Modyfikacje = false;
					// Notes shown above the totals when saving or counting failed.
					string bledy = "";
					try
					{
						ToLog("lista rozp przed", this.w, LogowanieMI.Checked);
						// A log entry counts as already stored when some stored start text equals
						// its StartTime.ToString(). Matching therefore depends on the same date
						// formatting on every run.
						XmlNodeList ListaRozpoczec = xml.GetElementsByTagName(idRozpoczecie);
						ToLog("lista rozp po", this.w, LogowanieMI.Checked);
						DateTime licznik = System.DateTime.Now;
						#region pętla
						for (int i = 0; i < log.Count; i++)
						{
							// Refreshes the progress page at most every 2 seconds. DoEvents keeps
							// the form responsive during the long loop.
							if (System.DateTime.Compare(System.DateTime.Now, licznik.AddSeconds(2)) > 0)
							{
								licznik = System.DateTime.Now;
								webBrowser1.DocumentText = string.Format("<html><body>Przeglądanie połączeń {0}/{1}...</body></html>",
									i, log.Count);
							};

							Application.DoEvents();

							ToLog(string.Format("szuk {0}/{1}/{2} przed", i, log.Count, ListaRozpoczec.Count), this.w, this.LogowanieMI.Checked);
							int n = ListaRozpoczec.Count - 1;
							// Backward linear search through the stored start times. n below 0
							// means the call is not stored yet.
							while (n >= 0 && ListaRozpoczec[n].InnerText != log[i].StartTime.ToString())
								n--;

							ToLog("szuk {0} po", this.w, this.LogowanieMI.Checked);

							// A new call gets start, type, end and name. If it has a number, it
							// also gets that number, plus the network code and operator when the
							// lookup succeeds.
							if (n < 0)
							{
								Modyfikacje = true;

								XmlElement connection = xml.CreateElement(idPolaczenie);
								XmlElement pole = xml.CreateElement(idRozpoczecie);
								pole.InnerText = log[i].StartTime.ToString();
								connection.AppendChild(pole);
								pole = xml.CreateElement(idRodzaj);
								pole.InnerText = log[i].CallType.ToString();
								connection.AppendChild(pole);
								pole = xml.CreateElement(idZakonczenie);
								pole.InnerText = log[i].EndTime.ToString();
								connection.AppendChild(pole);

								pole = xml.CreateElement(idNazwa);
								pole.InnerText = log[i].Name;
								connection.AppendChild(pole);

								// Calls without a number get no numer element. In the second pass
								// they cannot be looked up and are counted under the marker.
								if (log[i].Number != null)
								{
									pole = xml.CreateElement(idNumer);
									pole.InnerText = log[i].Number;
									connection.AppendChild(pole);

									string nrSieci, nazwaSieci;
									if (PobierzInfoONumerze(CzystyNumer(log[i].Number), out nrSieci, out nazwaSieci))
									{
										pole = xml.CreateElement(idSiecNr);
										pole.InnerText = nrSieci;
										connection.AppendChild(pole);
										pole = xml.CreateElement(idSiecNazwa);
										pole.InnerText = nazwaSieci;
										connection.AppendChild(pole);
									}
									else
										ToLog(string.Format("Nie udało się sprawdzić sieci dla {0}", log[i].Number), this.w, LogowanieMI.Checked);
								}


								xml.DocumentElement.AppendChild(connection);
							}
						}
						#endregion pętla
						// A save error is shown on the page, and the summary still uses the
						// in-memory document.
						if (!nieZapisywac && Modyfikacje)
							try
							{
								ToLog("save przed", this.w, LogowanieMI.Checked);
								xml.Save(name);
								ToLog("save po", this.w, LogowanieMI.Checked);
							}
							catch
							{
								bledy = "<p>Nie udało się zapisać połączeń.</p>";
							}

						#region pętla2
						ToLog("lista polaczen przed", this.w, LogowanieMI.Checked);
						// Second pass covers every stored call, including the ones added just
						// above.
						XmlNodeList Table = xml.GetElementsByTagName(idPolaczenie);
						ToLog("lista polaczen po", this.w, LogowanieMI.Checked);
						int itab = 0;
						licznik = System.DateTime.Now;
						foreach (XmlNode polaczenie in Table)
						{
							if (System.DateTime.Compare(System.DateTime.Now, licznik.AddSeconds(2)) > 0)
							{
								licznik = System.DateTime.Now;
								webBrowser1.DocumentText = string.Format("<html><body>Generowanie zestawienia i uzupełnianie informacji {0}/{1}...</body></html>",
									itab, Table.Count);
							};
							itab++;

							Application.DoEvents();

							string TypPolaczenia = null, sNrSieci = "", sNazSieci = "";
							DateTime PocPolaczenia = DateTime.Now;
							string sPocPolaczenia = null;
							DateTime KonPolaczenia = DateTime.Now;
							string sKonPolaczenia = null;
							XmlNode nSieciNumer = null;
							XmlNode nSieciNazwa = null;
							string sNumer = null; // przy braku ewentualnie pobranych informacji

							foreach (XmlNode element in polaczenie.ChildNodes)
							{
								switch (element.Name)
								{
									case idRozpoczecie:
										// A stored time that does not parse throws into the outer
										// catch, which ends the summary there. The totals gathered
										// so far are still shown, marked as incomplete.
										PocPolaczenia = DateTime.Parse(element.InnerText);
										sPocPolaczenia = element.InnerText;
										break;
									case idZakonczenie:
										KonPolaczenia = DateTime.Parse(element.InnerText);
										sKonPolaczenia = element.InnerText;
										break;
									case idRodzaj:
										TypPolaczenia = element.InnerText;
										break;
									case idSiecNr:
										sNrSieci = element.InnerText;
										nSieciNumer = element;
										break;
									case idSiecNazwa:
										sNazSieci = element.InnerText;
										nSieciNazwa = element;
										break;
									case idNumer:
										sNumer = element.InnerText;
										break;
								}
							}

							// Only outgoing calls of at least one whole second count, because the
							// cast truncates: a 0.9-second call adds nothing. The type is compared
							// as the enum name text written in the first pass.
							if ((TypPolaczenia == OpenNETCF.Phone.CallType.Outgoing.ToString()) && 
								((long)(KonPolaczenia - PocPolaczenia).TotalSeconds > 0))
							{
								// Current period: calls ending at or after pocz. Example: pocz is
								// midnight, and a call runs from 23:59 the day before to 00:01. It
								// adds 60 s here and, in the block below, 60 s to the previous
								// period.
								if (KonPolaczenia.CompareTo(pocz) >= 0)
								{
									// The part before pocz stays in PocPolaczenia for the previous period.
									DateTime PocBiez = PocPolaczenia < pocz ? pocz : PocPolaczenia;

									// jeśli nie określono operatora to spróbuj je doczytać z internetu
									if (sNrSieci == "" || sNazSieci == "")
									{
										// Fills in network data missing from a stored call. On
										// success it reuses or creates the elements and sets
										// Modyfikacje so the document is saved again. On failure
										// the call is counted under the marker, which is not
										// written to the file, so the lookup is retried on the
										// next pass.
										if (sNumer != null &&
											PobierzInfoONumerze(CzystyNumer(sNumer), out sNrSieci, out sNazSieci))
										{
											if (nSieciNumer == null)
											{
												nSieciNumer = xml.CreateElement(idSiecNr);
												polaczenie.AppendChild(nSieciNumer);
											}
											nSieciNumer.InnerText = sNrSieci;
											if (nSieciNazwa == null)
											{
												nSieciNazwa = xml.CreateElement(idSiecNazwa);
												polaczenie.AppendChild(nSieciNazwa);
											}
											nSieciNazwa.InnerText = sNazSieci;
											Modyfikacje = true;
										}
										else
										{
											ToLog(string.Format("Nie udało się sprawdzić sieci dla {0}", sNumer), 
												this.w, LogowanieMI.Checked);
											sNrSieci = idNieokreslony;
											sNazSieci = idNieokreslony;
										}
									}

									// Linear search for the pair of code and operator. A new pair
									// grows the array by copying it into one that is one longer.
									int i=0;
									while ((i < TablSiecSuma.Length) && ((sNrSieci != TablSiecSuma[i].Id) || (sNazSieci != TablSiecSuma[i].Nazwa)))
										i++;
									if (i < TablSiecSuma.Length)
										TablSiecSuma[i].Suma += (long)(KonPolaczenia - PocBiez).TotalSeconds;
									else
									{
										TSiecSuma[] tablicatemp = new TSiecSuma[TablSiecSuma.Length + 1];
										TablSiecSuma.CopyTo(tablicatemp, 0);
										TablSiecSuma = tablicatemp;
										TablSiecSuma[TablSiecSuma.Length-1] = new TSiecSuma();
										TablSiecSuma[TablSiecSuma.Length-1].Nazwa = sNazSieci;
										TablSiecSuma[TablSiecSuma.Length-1].Id = sNrSieci;
										TablSiecSuma[TablSiecSuma.Length-1].Suma = (long)(KonPolaczenia - PocBiez).TotalSeconds;
									}
								}

								// Counted in the previous period, with both ends clipped to the
								// range poczPop to pocz.
								if (KonPolaczenia.CompareTo(poczPop) >= 0 && PocPolaczenia.CompareTo(pocz) < 0)
								{
									// The clipping changes the locals only after the
									// current-period block has used them, so the two blocks must
									// stay in this order.
									if (KonPolaczenia > pocz) KonPolaczenia = pocz;
									if (PocPolaczenia < poczPop) PocPolaczenia = poczPop;

									// jeśli nie określono operatora to spróbuj je doczytać z internetu
									if (sNrSieci == "" || sNazSieci == "")
									{
										// Runs only if the current-period block did not already
										// fill both values. After a success there, or after the
										// marker is set, neither value is empty.
										if (sNumer != null && PobierzInfoONumerze(CzystyNumer(sNumer), out sNrSieci, out sNazSieci))
										{
											if (nSieciNumer == null)
											{
												nSieciNumer = xml.CreateElement(idSiecNr);
												polaczenie.AppendChild(nSieciNumer);
											}
											nSieciNumer.InnerText = sNrSieci;
											if (nSieciNazwa == null)
											{
												nSieciNazwa = xml.CreateElement(idSiecNazwa);
												polaczenie.AppendChild(nSieciNazwa);
											}
											nSieciNazwa.InnerText = sNazSieci;
											Modyfikacje = true;
										}
										else
										{
											ToLog(string.Format("Nie udało się sprawdzić sieci dla {0}", sNumer),
												this.w, LogowanieMI.Checked);
											sNrSieci = idNieokreslony;
											sNazSieci = idNieokreslony;
										}
									}

									int i=0;
									while ((i < TablSiecSumaPop.Length) && ((sNrSieci != TablSiecSumaPop[i].Id) || (sNazSieci != TablSiecSumaPop[i].Nazwa)))
										i++;
									if (i < TablSiecSumaPop.Length)
										TablSiecSumaPop[i].Suma += (long)(KonPolaczenia - PocPolaczenia).TotalSeconds;
									else
									{
										TSiecSuma[] tablicatemp = new TSiecSuma[TablSiecSumaPop.Length + 1];
										TablSiecSumaPop.CopyTo(tablicatemp, 0);
										TablSiecSumaPop = tablicatemp;
										TablSiecSumaPop[TablSiecSumaPop.Length-1] = new TSiecSuma();
										TablSiecSumaPop[TablSiecSumaPop.Length-1].Nazwa = sNazSieci;
										TablSiecSumaPop[TablSiecSumaPop.Length-1].Id = sNrSieci;
										TablSiecSumaPop[TablSiecSumaPop.Length-1].Suma = (long)(KonPolaczenia - PocPolaczenia).TotalSeconds;
									}
								}
							}
						}
						#endregion pętla2

						#region aktualizacja połączeń o brakujących informacjach
						// Second save, which keeps the network data fetched during the second
						// pass.
						if (!nieZapisywac && Modyfikacje)
							try
							{
								ToLog("save1 przed", this.w, LogowanieMI.Checked);
								xml.Save(name);
								ToLog("save1 po", this.w, LogowanieMI.Checked);
							}
							catch
							{
								bledy = "<p>Nie udało się zapisać połączeń.</p>";
							}
						#endregion

						ToLog("lista polaczen koniec", this.w, LogowanieMI.Checked);
						xml = null;
					}
					catch
					{
						// Appended, so a save error recorded earlier is still shown.
						bledy += "<p>Zestawienie niepełne: nie udało się przeglądnąć wszystkich połączeń.</p>";
					}

					#region wyświetlenie informacji
					// The phone's own number comes from the SMS API. Any failure shows "<Brak>",
					// which HtmlTekst escapes.
					string numer_własny = "";
					try
					{
						OpenNETCF.Phone.Sms.Sms sms = new OpenNETCF.Phone.Sms.Sms();
						numer_własny = sms.PhoneNumber.Address;
					}
					catch
					{
						numer_własny = "<Brak>";
					}

					// Argument order: {0} is the own number, {2} is the error notes, {1:d} is the
					// start of the period.
					string strona = string.Format("<html><body>Wydzwoniono z numeru {0}<hr>{2}w bieżącym okresie rozliczeniowym {1:d}..<br>",
						HtmlTekst(numer_własny), pocz, bledy);
					strona += "<p color=\"red\"><b>";
					strona += "<table border=\"1\">";
					// Each row shows operator, code, minutes:seconds and total seconds. A Suma of
					// 125 prints "2:05" and "125".
					foreach(TSiecSuma suma in TablSiecSuma)
						strona += string.Format("<tr><td>{0}</td><td>{1}</td><td align=\"right\">{2}:{3:00}</td><td align=\"right\">{4}</td></tr>",
							HtmlTekst(suma.Nazwa), HtmlTekst(suma.Id), suma.Suma / 60, suma.Suma % 60, suma.Suma);
					strona += string.Format("</table></b></p><hr>w poprzednim okresie rozliczeniowym {0}..{1}<br>",
						poczPop.ToShortDateString(), pocz.ToShortDateString());
					strona += "<p color=\"red\"><b>";
					strona += "<table border=\"1\">";
					foreach(TSiecSuma suma in TablSiecSumaPop)
						strona += string.Format("<tr><td>{0}</td><td>{1}</td><td align=\"right\">{2}:{3:00}</td><td align=\"right\">{4}</td></tr>",
							HtmlTekst(suma.Nazwa), HtmlTekst(suma.Id), suma.Suma / 60, suma.Suma % 60, suma.Suma);
					strona += "</table>";

					webBrowser1.DocumentText = strona + "</b></p></p></body></html>";
					#endregion

				}
			}
		}

		/// <summary>
		/// The timer is off while policz runs, so a tick handled through DoEvents cannot start a
		/// nested pass. finally turns it back on even after an exception.
		/// </summary>
		private void timer1_Tick( object sender, System.EventArgs e )
		{
			try
			{
				timer1.Enabled = false;
				policz(false);
			}
			finally
			{
				timer1.Enabled = true;
			}
		}

		/// <summary>
		/// Shows RegulaForm as a modal dialog.
		/// </summary>
		private void Info1(string s)
		{
			RegulaForm F = new RegulaForm();
			F.ShowDialog();
		}

		/// <summary>
		/// Edits the period start day in Form2. On OK it stores the value and may recount, forced
		/// because the log itself has not changed.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			Form2 F = new Form2();
			F.numericUpDown1.Value = RozpoczecieOkresu;
			if (F.ShowDialog() == DialogResult.OK)
			{
				RozpoczecieOkresu = decimal.ToInt32(F.numericUpDown1.Value);
				if (PrzegladnacPolaczenia())
					policz(true);
			}
		}

		/// <summary>
		/// The default button is No.
		/// </summary>
		private bool PrzegladnacPolaczenia()
		{
			return MessageBox.Show("Przeglądnąć połączenia ?", "Zapytanie", 
				MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
				MessageBoxDefaultButton.Button2) == DialogResult.Yes;
		}

		/// <summary>
		/// Saves the toggle as a string. When turned on, it offers a forced recount so stored calls
		/// can get network data.
		/// </summary>
		private void SieciZInternetuMI_Click(object sender, System.EventArgs e)
		{
			SieciZInternetuMI.Checked = !SieciZInternetuMI.Checked;
			RegWrite("siecizinternetu", SieciZInternetuMI.Checked.ToString());
			if (SieciZInternetuMI.Checked && PrzegladnacPolaczenia())
				policz(true);
		}

		/// <summary>
		/// Saves the logging toggle. Turning it on opens the log file for appending, and turning it
		/// off closes the writer.
		/// </summary>
		private void LogowanieMI_Click(object sender, System.EventArgs e)
		{
			LogowanieMI.Checked = !LogowanieMI.Checked;
			RegWrite("logowanie", LogowanieMI.Checked.ToString());

			if (LogowanieMI.Checked)
				w = File.AppendText(NazwaLogu);
			else
				if (w != null)
					w.Close();
		}
	}
}
