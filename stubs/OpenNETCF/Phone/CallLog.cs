// Stand-in for OpenNETCF.Phone.CallLog, the phone's call log. This machine has no phone: the
// log is read from calllog.txt in the personal folder, one call a line,
// "start;end;type;number;name", times as yyyy-MM-dd HH:mm:ss, type Incoming, Outgoing or Missed,
// an empty number for a hidden caller. No file gives an empty log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace OpenNETCF.Phone
{
	public enum CallType
	{
		Incoming,
		Outgoing,
		Missed
	}

	public class CallLogEntry
	{
		public DateTime StartTime;
		public DateTime EndTime;
		public CallType CallType;
		/// <summary>
		/// Null for a hidden caller.
		/// </summary>
		public string Number;
		public string Name;
	}

	public class CallLog : IDisposable
	{
		private const string FormatCzasu = "yyyy-MM-dd HH:mm:ss";
		private readonly List<CallLogEntry> wpisy = new List<CallLogEntry>();

		public CallLog()
		{
			string plik = Path.Combine(EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.Personal), "calllog.txt");
			if (!File.Exists(plik))
				return;
			foreach (string linia in File.ReadAllLines(plik))
			{
				if (linia.Trim() == "")
					continue;
				string[] pola = linia.Split(new char[] { ';' }, 5);
				if (pola.Length < 5)
					throw new FormatException("calllog.txt: " + linia);
				CallLogEntry wpis = new CallLogEntry();
				wpis.StartTime = DateTime.ParseExact(pola[0].Trim(), FormatCzasu, CultureInfo.InvariantCulture);
				wpis.EndTime = DateTime.ParseExact(pola[1].Trim(), FormatCzasu, CultureInfo.InvariantCulture);
				wpis.CallType = (CallType)Enum.Parse(typeof(CallType), pola[2].Trim(), true);
				wpis.Number = pola[3].Trim() == "" ? null : pola[3].Trim();
				wpis.Name = pola[4];
				wpisy.Add(wpis);
			}
		}

		public int Count
		{
			get { return wpisy.Count; }
		}

		public CallLogEntry this[int index]
		{
			get { return wpisy[index]; }
		}

		public void Dispose()
		{
		}
	}
}
