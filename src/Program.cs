/*
 * Serves as the entry point of a native messaging host. With -activate or -deactivate it detaches
 * the console and shows ActivationWindow. Otherwise it checks the caller's extension identifier
 * against CommonConstants.Extensions, reads one length-prefixed message from standard input and
 * hands it to FileAcces. RegistrySettings keeps the license file path and folder settings under
 * the current user's 32-bit registry view, with a cached flag that chooses between two license
 * value names. Utils turns enum Description attributes into display text.
 */
using System.Linq;
using System;
using System.IO;
using System.Windows;
using System.Runtime.InteropServices;

namespace FileAccessNativeMessaging
{
	public static class CommonConstants
	{
		/// <summary>
		/// Returns a new array on each call; Main compares the caller's identifier against it.
		/// </summary>
		public static string[] Extensions { get => new string[]{"cplklnmnlbnpmjogncfgfijoopmnlemp","{81BF1D23-5F17-408D-AC6B-BD6DF7CAF670}"}; }

		/// <summary>
		/// Passed to ipsactive after /rrn in both the activation and deactivation arguments.
		/// </summary>
		public const string IpsactiveRrn = "1437";
		public const string CompanyName = "Priveren";
		public const string CompanyFullName = "Priveren, Inc.";
		public const string ProductName = "iMacros";
		public const string ProductFullName = "iMacros File Access";
		public const string ProductCopyright = "Copyright © 2014-2019 Priveren, Inc";
		public const string ProductVersion = "10.1.0.1465";
	}

	public static class RegistrySettings
	{
		private static class Constants
		{
			public const string AppPath = @"Software\Priveren\iMacros";
			public const string ProductName = "iMacros";

			public const string MacrosDir = "Macros";
			public const string DataSourcesDir = "DataSources";
			public const string DownloadsDir = "Downloads";
			public const string LogsDir = "Logs";
			public const string SettingsDir = "Settings";

			public const string AlternateBoolName = "IsUsingAlternateLicense";
			public const string DefaultLicense = "LicenseKey";
			public const string AlternateLicense = "FileAccessLicense";
		}
		/// <summary>
		/// Stays null until the first read. The setter updates it only when the registry write
		/// succeeds.
		/// </summary>
		private static bool? _isUsingAlternateLicense = null;
		public static bool IsUsingAlternateLicense
		{
			get
			{
				if (!_isUsingAlternateLicense.HasValue)
				{
					bool result = false;
					// A missing or unparsable value counts as false.
					_isUsingAlternateLicense = bool.TryParse(GetSetting(Constants.AlternateBoolName), out result) && result;
				}
				return _isUsingAlternateLicense.Value;
			}

			set
			{
				if (SetSetting(Constants.AlternateBoolName, value.ToString()))
					_isUsingAlternateLicense = value;
			}
		}

		public static string AppDataPath
		{
			get
			{
				// The Personal folder is the user's documents folder, and the default folders are
				// subfolders of the product folder there.
				string result = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				result = System.IO.Path.Combine(result, Constants.ProductName);
				return result;
			}
		}

		public static string FolderMacros
		{
			get
			{
				// Reads a value named "Folder" plus the name, for example FolderMacros; an empty
				// value falls back to the default path.
				string result = GetFolderSetting(Constants.MacrosDir);
				if (string.IsNullOrEmpty(result))
				{
					result = System.IO.Path.Combine(AppDataPath, Constants.MacrosDir);
				}
				return result;
			}
		}
		public static string FolderDownloads
		{
			get
			{
				string result = GetFolderSetting(Constants.DownloadsDir);
				if (string.IsNullOrEmpty(result))
				{
					result = System.IO.Path.Combine(AppDataPath, Constants.DownloadsDir);
				}
				return result;
			}
		}
		public static string FolderDatasources
		{
			get
			{
				string result = GetFolderSetting(Constants.DataSourcesDir);
				if (string.IsNullOrEmpty(result))
				{
					result = System.IO.Path.Combine(AppDataPath, Constants.DataSourcesDir);
				}
				return result;
			}
		}
		public static string FolderLogs
		{
			get
			{
				string result = GetFolderSetting(Constants.LogsDir);
				if (string.IsNullOrEmpty(result))
				{
					result = System.IO.Path.Combine(AppDataPath, Constants.LogsDir);
				}
				return result;
			}
		}


		public static string GetLicenseKey()
		{
			// The cached flag chooses which of the two value names is read.
			return GetSetting(IsUsingAlternateLicense ? Constants.AlternateLicense : Constants.DefaultLicense);
		}

		public static string GetDefaultLicenseKey()
		{
			return GetSetting(Constants.DefaultLicense);
		}

		/// <summary>
		/// This method turns the flag on but never turns it off, except when an empty path is
		/// written while the flag is on. In that case the flag goes off and only the alternate
		/// value is emptied. Example: with the flag off and a non-empty path, the path goes to
		/// LicenseKey.
		/// </summary>
		public static bool SetLicenseKey(string filePath, bool useAlternateLicense = false)
		{
			if(useAlternateLicense && !IsUsingAlternateLicense)
				IsUsingAlternateLicense = useAlternateLicense;

			if (string.IsNullOrEmpty(filePath) && IsUsingAlternateLicense)
			{
				IsUsingAlternateLicense = false;
				return SetSetting(Constants.AlternateLicense, string.Empty);
			}
			else
				return SetSetting(IsUsingAlternateLicense ? Constants.AlternateLicense: Constants.DefaultLicense, filePath);
		}

		private static string GetSetting(string name)
		{
			try
			{
				var result = string.Empty;
				// A missing key makes rkey null; the resulting exception is caught, so any read
				// failure yields an empty string.
				using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(Constants.AppPath))
				{
					var resultValue = rkey.GetValue(name) as string;
					result = resultValue ?? string.Empty;
				}

				return result;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}
		private static bool SetSetting(string name, string value)
		{
			try
			{
				// CreateSubKey creates the key when it is absent; any failure returns false.
				using (Microsoft.Win32.RegistryKey rkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry32).CreateSubKey(Constants.AppPath))
				{
					rkey.SetValue(name, value);
					return true;
				}
			}
			catch
			{
				return false;
			}
		}

		private static string GetFolderSetting(string name)
		{
			return GetSetting(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Folder{0}", name));
		}
	}

	internal class Program
	{
		[System.STAThread]
		internal static void Main(string[] args)
		{
			// With no arguments the process exits without doing anything.
			if (args.Length != 0)
			{
				// The flags are matched case-insensitively.
				if (args[0].ToLowerInvariant() == "-activate" || args[0].ToLowerInvariant() == "-deactivate")
				{
					// disable console
					UnsafeNativeMethods.FreeConsole();

					bool activate = (args[0].ToLowerInvariant() == "-activate");
					DoActivate(activate);
					return;
				}
				
				string ext = String.Empty;
				if (args[0].Contains("chrome-extension"))
				{
					ext = args[0].Split(':')[1].Trim('/');
				}
				else
				{
					ext = args[1];
				}

				if (string.IsNullOrEmpty(ext) || !CommonConstants.Extensions.Contains(ext))
				{
					return;
				}

				var fileAccess = new FileAcces();
				string msg;
				// Only one message is read and handled per launch.
				if ((msg = Read()) != null)
				{
					fileAccess.OnMessage(msg);
				}

			}
		}

		private static void DoActivate(bool isActivate = true)
		{
			// WPF needs the STA thread set on Main. Run returns once the window closes.
			var windowApplication = new Application();
			var mainWindow = new ActivationWindow(isActivate);
			windowApplication.Run(mainWindow);
		}

		/// <summary>
		/// Native messaging framing: a 4-byte length in the machine's byte order, then that many
		/// bytes of UTF-8 text. The loop stops at the length or at end of stream, a negative length
		/// returns null, and zero gives an empty string.
		/// </summary>
		internal static string Read()
		{
			using (Stream stdin = Console.OpenStandardInput())
			{
				int length = 0;
				byte[] lengthBytes = new byte[4];
				stdin.Read(lengthBytes, 0, 4);
				length = BitConverter.ToInt32(lengthBytes, 0);
				if (length < 0)
				{
					return null;
				}

				using (MemoryStream message = new MemoryStream())
				{
					byte[] chunk = new byte[4096];
					int remaining = length;
					int count;
					while (remaining > 0 && (count = stdin.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0)
					{
						message.Write(chunk, 0, count);
						remaining -= count;
					}

					return System.Text.Encoding.UTF8.GetString(message.ToArray());
				}
			}
		}
	}
	internal static class Utils
	{
		/// <summary>
		/// Looks up the member by its name. A value without a DescriptionAttribute, or one that
		/// names no single member, falls back to ToString.
		/// </summary>
		internal static string GetEnumDescription(Enum en)
		{
			Type type = en.GetType();
			System.Reflection.MemberInfo[] memInfo = type.GetMember(en.ToString());
			if (memInfo != null && memInfo.Length > 0)
			{
				object[] attrs = memInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
				if (attrs != null && attrs.Length > 0)
					return ((System.ComponentModel.DescriptionAttribute)attrs[0]).Description;
			}

			return en.ToString();
		}
	}

	internal static class UnsafeNativeMethods
	{
		/// <summary>
		/// Detaches the process from its console.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		public static extern int FreeConsole();
	}
}
