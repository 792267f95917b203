// Stand-in for OpenNETCF.Phone.Sms.Sms of the phone library: only the phone's own number,
// taken from the environment variable PHONE_NUMBER. Unset, it throws, as on a phone that does
// not know its number.
using System;

namespace OpenNETCF.Phone.Sms
{
	public class PhoneAddress
	{
		public string Address;
	}

	public class Sms
	{
		public PhoneAddress PhoneNumber
		{
			get
			{
				string numer = Environment.GetEnvironmentVariable("PHONE_NUMBER");
				if (string.IsNullOrEmpty(numer))
					throw new InvalidOperationException("The phone's own number is not known.");
				PhoneAddress adres = new PhoneAddress();
				adres.Address = numer;
				return adres;
			}
		}
	}
}
