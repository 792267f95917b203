// Stand-in for OpenNETCF.EnvironmentEx of the phone library: the user's folders.
namespace OpenNETCF
{
	public static class EnvironmentEx
	{
		public enum SpecialFolder
		{
			Personal
		}

		/// <summary>
		/// The user's personal folder (on this machine the home folder).
		/// </summary>
		public static string GetFolderPath(SpecialFolder folder)
		{
			return System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
		}
	}
}
