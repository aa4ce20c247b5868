using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FileAccessNativeMessaging.Tests
{
	/// <summary>
	/// The activation window is WPF and can't open under Mono, so this calls what its handlers call.
	/// Mono's LocalApplicationData follows XDG_DATA_HOME, which keeps the licence folder temporary.
	/// </summary>
	public class ActivationToolTests
	{
		[Fact]
		public void ToolRefusesAndDeactivationWithoutLicenceDoesNotStartIt()
		{
			var data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
			try
			{
				Dictionary<string, string> attributes;
				Assert.Equal(IpsactiveError.SERVER_FAILURE_INVALID_CREDENTIALS, IpsactiveHelper.CallIpsactive("ABCDE12345ABCDE12345ABC", out attributes));
				var licDir = IpsactiveHelper.GetLicenseFolder();
				var log = Path.Combine(licDir, "activation.log");
				Assert.StartsWith(data, licDir);
				Assert.False(File.Exists(Path.Combine(licDir, IpsactiveHelper.LicenseFileName)));
				Assert.Equal(string.Empty, RegistrySettings.GetLicenseKey());

				File.Delete(log);
				Assert.Equal(IpsactiveError.LICENSE_NOFILE, IpsactiveHelper.CallIpsactive(string.Empty, out attributes, false));
				Assert.False(File.Exists(log));
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
				Directory.Delete(data, true);
			}
		}
	}
}
