/*
 * Exercises Form1, and in two tests MainForm, by reflection. The constructor runs before each test
 * and removes the stored calls file, the log file, calllog.txt and the settings key. Each test
 * then writes call lines and settings and calls the form's private handlers directly instead of
 * waiting for its timer. Results are checked on the page text, which Okresy splits into current
 * and previous period. They are also checked on the stored XML, which Polaczenia reads back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Taryfikator.Tests
{
	/// <summary>
	/// Drives Form1 as the program joins it, in the personal folder (HOME) and settings folder
	/// (MONO_REGISTRY_PATH) that the test command gives. The call log is calllog.txt there.
	/// </summary>
	public class Form1Tests : IDisposable
	{
		/// <summary>
		/// Relative to LocalMachine, and the key whose values the forms save. Deleting its tree
		/// gives each test the default settings.
		/// </summary>
		private const string kkey = "SOFTWARE\\Systemy\\Taryfikator";
		/// <summary>
		/// HOME under the test command. It is the same folder CallLog reads calllog.txt from.
		/// </summary>
		private static readonly string Dom = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
		private static readonly string PlikXml = Path.Combine(Dom, "Połączenia telefoniczne.xml");
		private static readonly string PlikLog = Path.Combine(Dom, "Połączenia telefoniczne.log");
		/// <summary>
		/// Midnight today, the base for every call time and for the period start day.
		/// </summary>
		private static readonly DateTime Dzis = DateTime.Now.Date;
		private Form1 form;

		/// <summary>
		/// File.Delete ignores missing files and DeleteSubKeyTree with false ignores a missing key,
		/// so setup also works on an empty folder. A directory left at PlikXml would make
		/// File.Delete throw.
		/// </summary>
		public Form1Tests()
		{
			foreach (string plik in new string[] { PlikXml, PlikLog, Path.Combine(Dom, "calllog.txt") })
				File.Delete(plik);
			Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(kkey, false);
		}

		public void Dispose()
		{
			if (form != null)
			{
				if (form.w != null)
					form.w.Close();
				form.Dispose();
			}
		}

		/// <summary>
		/// Creates the key when it is missing. An int day is stored as a number and is read back as
		/// an int.
		/// </summary>
		private static void Ustaw(string nazwa, object wartosc)
		{
			Microsoft.Win32.Registry.LocalMachine.CreateSubKey(kkey).SetValue(nazwa, wartosc);
		}

		/// <summary>
		/// Assumes the key exists: OpenSubKey returns null otherwise, and GetValue then throws
		/// NullReferenceException.
		/// </summary>
		private static object Ustawienie(string nazwa)
		{
			return Microsoft.Win32.Registry.LocalMachine.OpenSubKey(kkey).GetValue(nazwa);
		}

		/// <summary>
		/// End time is start plus sekund, and the name is always Jan. For example,
		/// Dzis.AddMinutes(10) with 125 runs from 00:10:00 to 00:12:05. An empty numer gives an
		/// empty field, which is read as a hidden caller.
		/// </summary>
		private static string Linia(DateTime pocz, int sekund, string rodzaj, string numer)
		{
			const string f = "yyyy-MM-dd HH:mm:ss";
			return pocz.ToString(f) + ";" + pocz.AddSeconds(sekund).ToString(f) + ";" + rodzaj + ";" + numer + ";Jan";
		}

		private static void Rejestr(params string[] linie)
		{
			File.WriteAllLines(Path.Combine(Dom, "calllog.txt"), linie);
		}

		/// <summary>
		/// An exception inside the handler arrives wrapped in TargetInvocationException. A
		/// misspelled name makes GetMethod return null, so the call fails with
		/// NullReferenceException.
		/// </summary>
		private object Wywolaj(string metoda, params object[] argumenty)
		{
			return typeof(Form1).GetMethod(metoda, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, argumenty);
		}

		/// <summary>
		/// Builds Form1 without showing it and runs Form1_Load directly with a null sender, so no
		/// message loop is needed.
		/// </summary>
		private void Uruchom()
		{
			form = new Form1();
			Wywolaj("Form1_Load", null, EventArgs.Empty);
		}

		private string Strona()
		{
			// The form's WebBrowser derives from TextBox, so Text returns the page the form set as
			// DocumentText.
			return ((TextBox)typeof(Form1).GetField("webBrowser1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text;
		}

		/// <summary>
		/// The page of MainForm, the main window of another version, after its MainForm_Load.
		/// </summary>
		private static string StronaMainForm()
		{
			MainForm f = new MainForm();
			try
			{
				// Only MainForm_Load runs, with no timer tick, so the page read is the one Load
				// itself builds.
				typeof(MainForm).GetMethod("MainForm_Load", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { null, EventArgs.Empty });
				return ((TextBox)typeof(MainForm).GetField("webBrowser1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).Text;
			}
			finally
			{
				// Runs even when Load throws, so a failing test leaves no open window.
				f.w.Close();
				f.Dispose();
			}
		}

		/// <summary>
		/// The summary rows of the current period and of the previous one.
		/// </summary>
		private string[] Okresy()
		{
			string s = Strona();
			// Part 0 holds the header and the current period rows, and part 1 the rest. The assert
			// fails with the whole page as its message when the heading is missing or starts the
			// page.
			int i = s.IndexOf("w poprzednim okresie");
			Assert.True(i > 0, s);
			return new string[] { s.Substring(0, i), s.Substring(i) };
		}

		private static string Wiersz(string nazwa, string id, string czas, long sekund)
		{
			// Time is minutes:seconds next to the total seconds; for example, 165 s gives 2:45 and
			// 165.
			return string.Format("<tr><td>{0}</td><td>{1}</td><td align=\"right\">{2}</td><td align=\"right\">{3}</td></tr>", nazwa, id, czas, sekund);
		}

		/// <summary>
		/// HTML-escaped &lt;?&gt;, shown as both network name and number when no network is known.
		/// </summary>
		private const string Nieokreslony = "&lt;?&gt;";

		private static XmlNodeList Polaczenia()
		{
			XmlDocument x = new XmlDocument();
			x.Load(PlikXml);
			// Elements in file order, which the assertions expect to match the call log order.
			return x.GetElementsByTagName("połączenie");
		}

		[Fact]
		public void Start_PokazujeStroneIZapisujeDomyslneUstawienia()
		{
			form = new Form1();
			// Show raises Load with no timer tick, so the page still holds the waiting text while
			// both flags are already saved as strings.
			form.Show();
			Assert.Equal("Za chwilę przeglądnę twoje połączenia...", Strona());
			Assert.Equal("False", Ustawienie("siecizinternetu"));
			Assert.Equal("False", Ustawienie("logowanie"));
		}

		[Fact]
		public void Wylacz_ZamykaOkno()
		{
			form = new Form1();
			form.Show();
			Wywolaj("menuItem1_Click", null, EventArgs.Empty);
			// The handler must dispose the form; only hiding it would fail this check.
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void Zestawienie_SumujeWychodzaceObuOkresowIZapisujeKazdePolaczenie()
		{
			// The period starts today: yesterday lies in the previous period.
			Environment.SetEnvironmentVariable("PHONE_NUMBER", null);
			Ustaw("rozpoczecieokresu", Dzis.Day);
			// Only Outgoing calls are summed. The current period gets today's 125 s plus 40 s of
			// the call from 23:59:30: 165 s (2:45). The previous period gets yesterday's 60 s plus
			// that call's first 30 s: 90 s (1:30). The Incoming call counts in neither, and the
			// call three months back is outside both.
			Rejestr(
				Linia(Dzis.AddMinutes(10), 125, "Outgoing", "+48 601 111 111"),
				Linia(Dzis.AddDays(-1).AddHours(10), 60, "Outgoing", "48602222222"),
				Linia(Dzis.AddMinutes(20), 900, "Incoming", ""),
				Linia(Dzis.AddSeconds(-30), 70, "Outgoing", "48603333333"),
				Linia(Dzis.AddMonths(-3), 600, "Outgoing", "48604444444"));
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);

			string[] okresy = Okresy();
			// PHONE_NUMBER was cleared, so the header names no number.
			Assert.Contains("Wydzwoniono z numeru &lt;Brak&gt;<hr>w bieżącym okresie rozliczeniowym " + Dzis.ToShortDateString() + "..", okresy[0]);
			Assert.Contains(Wiersz(Nieokreslony, Nieokreslony, "2:45", 165), okresy[0]);
			Assert.Contains(Wiersz(Nieokreslony, Nieokreslony, "1:30", 90), okresy[1]);
			XmlNodeList polaczenia = Polaczenia();
			// All five calls are stored in log order, the Incoming and the old one too, and the
			// hidden caller gets no numer element.
			Assert.Equal(5, polaczenia.Count);
			Assert.Equal("Incoming", polaczenia[2]["rodzaj"].InnerText);
			Assert.Null(polaczenia[2]["numer"]);

			// A second pass adds no call twice.
			Wywolaj("policz", true);
			Assert.Equal(5, Polaczenia().Count);
			Assert.Contains(Wiersz(Nieokreslony, Nieokreslony, "2:45", 165), Okresy()[0]);
		}

		[Fact]
		public void Zestawienie_PustyRejestrZostawiaStrone()
		{
			// With no calllog.txt, the page keeps its waiting text and no XML file is created.
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);
			Assert.Equal("Za chwilę przeglądnę twoje połączenia...", Strona());
			Assert.False(File.Exists(PlikXml));
		}

		[Fact]
		public void Zestawienie_NieNadpisujeNieczytelnegoPliku()
		{
			File.WriteAllText(PlikXml, "to nie jest XML");
			Rejestr(Linia(Dzis.AddMinutes(10), 61, "Outgoing", "48601111111"));
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);
			// The unreadable file is left as it was, yet the call from the log is still summed: 61
			// s shows as 1:01.
			Assert.Equal("to nie jest XML", File.ReadAllText(PlikXml));
			Assert.Contains(Wiersz(Nieokreslony, Nieokreslony, "1:01", 61), Okresy()[0]);
		}

		[Fact]
		public void Zestawienie_BledyZapisuIOdczytuWidacNaStronie()
		{
			Rejestr(Linia(Dzis.AddMinutes(10), 61, "Outgoing", "48601111111"));
			// A directory at the XML path makes saving fail.
			Directory.CreateDirectory(PlikXml);
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);
			// Removed before asserting, so a failed assert leaves no directory for the next
			// constructor's File.Delete.
			Directory.Delete(PlikXml);
			Assert.Contains("<hr><p>Nie udało się zapisać połączeń.</p>w bieżącym", Strona());

			// A start time that does not parse makes the list incomplete, and the page reports it.
			File.WriteAllText(PlikXml, "<połączenia><połączenie><rozpoczęcie>zła data</rozpoczęcie></połączenie></połączenia>");
			Wywolaj("policz", true);
			Assert.Contains("<hr><p>Zestawienie niepełne", Strona());
		}

		[Fact]
		public void MainForm_LiczyPolaczenieNaPrzelomieOkresowIPokazujeBledy()
		{
			Environment.SetEnvironmentVariable("PHONE_NUMBER", null);
			Ustaw("rozpoczecieokresu", Dzis.Day);
			DateTime pocz = Dzis.AddSeconds(-30);
			Rejestr(Linia(pocz, 70, "Outgoing", "48601111111"));
			// The call is stored already; a stored time after it does not parse.
			File.WriteAllText(PlikXml, "<połączenia><połączenie><rozpoczęcie>" + pocz + "</rozpoczęcie><rodzaj>Outgoing</rodzaj><zakończenie>" +
				pocz.AddSeconds(70) + "</zakończenie></połączenie><połączenie><rozpoczęcie>zła data</rozpoczęcie></połączenie></połączenia>");
			// The stored entry's times use DateTime's default ToString. The page shows the
			// incomplete-list notice right after the header, and the 23:59:30 call split into 30 s
			// before midnight and 40 s after.
			string strona = StronaMainForm();
			Assert.Contains("z numeru &lt;Brak&gt;<hr><p>Zestawienie niepełne", strona);
			Assert.Contains("<b>0:30</b>", strona);
			Assert.Contains("<b>0:40</b>", strona);

			File.Delete(PlikXml);
			// With a directory in place of the file, MainForm's save fails, and its notice sits
			// just before the previous-period part.
			Directory.CreateDirectory(PlikXml);
			strona = StronaMainForm();
			Directory.Delete(PlikXml);
			Assert.Contains("<hr><p>Nie udało się zapisać połączeń.</p>w poprzednim", strona);
		}

		[Fact]
		public void DzienRozpoczecia_PrzenosiPolaczeniaDoInnegoOkresu()
		{
			DateTime wczoraj = Dzis.AddDays(-1);
			// With the period starting today, yesterday's 60 s call belongs to the previous
			// period.
			Ustaw("rozpoczecieokresu", Dzis.Day);
			Rejestr(Linia(wczoraj.AddHours(10), 60, "Outgoing", "48601111111"));
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);
			string wiersz = Wiersz(Nieokreslony, Nieokreslony, "1:00", 60);
			Assert.DoesNotContain(wiersz, Okresy()[0]);
			Assert.Contains(wiersz, Okresy()[1]);

			// As menuItem2_Click does after the dialog: the period now starts yesterday.
			form.RozpoczecieOkresu = wczoraj.Day;
			Wywolaj("policz", true);
			// policz also saved the new start day, which is read back as an int.
			Assert.Equal(wczoraj.Day, Ustawienie("rozpoczecieokresu"));
			Assert.Contains(wiersz, Okresy()[0]);
			Assert.DoesNotContain(wiersz, Okresy()[1]);
		}

		[Fact]
		public void Logowanie_WlaczaIWylaczaDziennik()
		{
			Rejestr(Linia(Dzis.AddMinutes(10), 60, "Outgoing", "48601111111"));
			Uruchom();
			// Each click flips the flag and saves it as the string True or False.
			Wywolaj("LogowanieMI_Click", null, EventArgs.Empty);
			Assert.Equal("True", Ustawienie("logowanie"));
			Wywolaj("policz", true);
			Assert.Contains(" : callog przed", File.ReadAllText(PlikLog));
			Assert.Contains(" : lista polaczen koniec", File.ReadAllText(PlikLog));

			Wywolaj("LogowanieMI_Click", null, EventArgs.Empty);
			Assert.Equal("False", Ustawienie("logowanie"));
			// Taken after logging is switched off; an unchanged length after policz shows nothing
			// more was written.
			long dlugosc = new FileInfo(PlikLog).Length;
			Wywolaj("policz", true);
			Assert.Equal(dlugosc, new FileInfo(PlikLog).Length);
		}

		[Fact]
		public void SieciZInternetu_GrupujeWedlugOperatora()
		{
			// As SieciZInternetuMI_Click saves it. The test command points http_proxy at the
			// stand-in operator server.
			Ustaw("siecizinternetu", "True");
			// The spaced +48 601 111 111 still resolves to Plus and 48602222222 to Era.
			// 48999000000 gets no network and falls into the <?> row.
			Rejestr(
				Linia(Dzis.AddMinutes(10), 60, "Outgoing", "+48 601 111 111"),
				Linia(Dzis.AddMinutes(20), 30, "Outgoing", "48602222222"),
				Linia(Dzis.AddMinutes(30), 5, "Outgoing", "48999000000"));
			Uruchom();
			Wywolaj("timer1_Tick", null, EventArgs.Empty);

			string biezacy = Okresy()[0];
			Assert.Contains(Wiersz("Plus", "26001", "1:00", 60), biezacy);
			Assert.Contains(Wiersz("Era", "26002", "0:30", 30), biezacy);
			Assert.Contains(Wiersz(Nieokreslony, Nieokreslony, "0:05", 5), biezacy);
			XmlNodeList polaczenia = Polaczenia();
			Assert.Equal("26001", polaczenia[0]["siecnumer"].InnerText);
			Assert.Equal("Plus", polaczenia[0]["siecnazwa"].InnerText);
			Assert.Equal("Era", polaczenia[1]["siecnazwa"].InnerText);
			// A call without a network stores neither siecnumer nor siecnazwa.
			Assert.Null(polaczenia[2]["siecnumer"]);
			Assert.Null(polaczenia[2]["siecnazwa"]);

			// MainForm's lookup asks for the number given, and a reply without labels gives
			// empty values.
			using (MainForm f = new MainForm())
			{
				MethodInfo pobierz = typeof(MainForm).GetMethod("PobierzInfoONumerze", BindingFlags.Instance | BindingFlags.NonPublic);
				// The second and third arguments are out or ref slots. Invoke writes their results
				// back into the array, while the first stays the number passed.
				object[] argumenty = { "48601111111", null, null };
				pobierz.Invoke(f, argumenty);
				Assert.Equal(new object[] { "48601111111", "26001", "Plus" }, argumenty);
				argumenty = new object[] { "48999000000", null, null };
				pobierz.Invoke(f, argumenty);
				Assert.Equal(new object[] { "48999000000", "", "" }, argumenty);
			}
		}
	}
}
