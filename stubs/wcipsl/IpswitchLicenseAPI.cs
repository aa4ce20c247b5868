// Stand-in for the licence library wcipsl, which can't be had here. It stands in for a licence
// check, so it always refuses: no licence file yields any attribute.
namespace wcipsl
{
	public static class IpswitchLicenseAPI
	{
		/// <summary>
		/// Both buffers come back empty, so the caller finds no attributes.
		/// </summary>
		public static void GetAttributeNamesAndValues(string rrn, string licenseFile, ref string names, ref string values)
		{
			names = string.Empty;
			values = string.Empty;
		}
	}
}
