// Stand-in for OpenNETCF.Win32.Registry and RegistryKey of the phone library: hands on to
// Microsoft.Win32.Registry, which Mono keeps in files (MONO_REGISTRY_PATH names their folder).
namespace OpenNETCF.Win32
{
	public static class Registry
	{
		public static readonly RegistryKey LocalMachine = new RegistryKey(Microsoft.Win32.Registry.LocalMachine);
	}

	public class RegistryKey
	{
		private readonly Microsoft.Win32.RegistryKey klucz;

		internal RegistryKey(Microsoft.Win32.RegistryKey klucz)
		{
			this.klucz = klucz;
		}

		private static RegistryKey Owin(Microsoft.Win32.RegistryKey klucz)
		{
			return klucz == null ? null : new RegistryKey(klucz);
		}

		/// <summary>
		/// Null when the key does not exist.
		/// </summary>
		public RegistryKey OpenSubKey(string name, bool writable)
		{
			return Owin(klucz.OpenSubKey(name, writable));
		}

		public RegistryKey CreateSubKey(string subkey)
		{
			return Owin(klucz.CreateSubKey(subkey));
		}

		public void SetValue(string name, object value)
		{
			klucz.SetValue(name, value);
		}

		/// <summary>
		/// Null when the value does not exist.
		/// </summary>
		public object GetValue(string name)
		{
			return klucz.GetValue(name);
		}
	}
}
