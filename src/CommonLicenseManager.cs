using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace FileAccessNativeMessaging
{
	/// <summary>
	/// Centralized handling of all licensing logic
	/// </summary>
	internal sealed class CommonLicenseManager
	{
		internal CommonLicenseManager()
		{
			string key = RegistrySettings.GetLicenseKey();
			ValidateLicense(key);
		}

		/// <summary>
		/// Singleton
		/// </summary>
		internal static CommonLicenseManager Instance
		{
			get
			{
				return _instance;
			}
		}
		/// <summary>
		/// The static initializer builds the single instance on first use of the class, so the
		/// registry read, license check and network time query all run then. An exception thrown by
		/// the constructor surfaces as a TypeInitializationException on that access and every later
		/// one.
		/// </summary>
		private static readonly CommonLicenseManager _instance = new CommonLicenseManager();

		/// <summary>
		/// Key = feature name / Value = 1 if enabled, empty if disabled
		/// </summary>
		private Dictionary<String, String> _ipsLicenseAttributes = new Dictionary<String, String>();

		/// <summary>
		/// LicenseExpirationDate
		/// </summary>
		internal DateTime LicenseDate { get; private set; }

		//
		// Properties to define SRW feature set
		//
		internal LicenseModes LicenseMode { get; private set; }
		bool _isExpired = false;
		/// <summary>
		/// True if expired, false otherwise
		/// </summary>
		internal bool IsExpired { get { return _isExpired; } }
		internal bool IsFreeware { get; private set; }
		/// <summary>
		/// True if browser is embedded rather than an external app
		/// </summary>
		internal bool HasImBrowser { get; private set; }
		internal bool IsCliEnabled { get; private set; }
		/// <summary>
		/// True if macro is allowed to call other macros
		/// </summary>
		internal bool CanScript { get; private set; }
		internal bool HasPremiumCommands { get; private set; }
		internal bool CanRecord { get; private set; }
		/// <summary>
		/// True if encrypt/decrypt is enabled
		/// </summary>
		internal bool CanEncrypt { get; private set; }
		/// <summary>
		/// True if preferences > web can set home page
		/// </summary>
		internal bool CanSetHomepage { get; private set; }

		// Used for NativeXpiUpdater only
		internal bool HasPremiumAddon { get; private set; }

		#region License Extraction
		/// <summary>
		/// The license library self-signs the key
		/// </summary>
		private static class Constants
		{
			/// <summary>
			/// Object identifier for SHA1, passed to VerifyHash so that it matches the SHA1 digest
			/// computed in ValidateIpsLibrary.
			/// </summary>
			internal static string SIGNATURE_ALGORITHM = CryptoConfig.MapNameToOID("SHA1");
			internal const string LICENSE_ASSEMBLY_NAME = "wcipsl";

			/// <summary>
			/// Public key used to verify the signature of the license library.
			/// </summary>
			internal const string LICENSE_SIGNATURE_PUBLIC_KEY =
				"<RSAKeyValue><Modulus>" +
				"xJmkGagKNcpDHfPl81Lhb67xD5YOQC3XyoyjD1yq7lGKHZSO7csnaJvh3GaFf7JM" +
				"K+iCVz3E+DCXGODJdE0xYv8ZSRoZiRwHaWBmGahYLfdyvVRTmOsEoyqoPaNwUkI8" +
				"RtMCPaHudaabcUCYXZaKo56n46QYE1TsB3wTdwvSDk8=" +
				"</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

			/// <summary>
			/// Both the name buffer and the value buffer are split on this, and their items are
			/// paired by position.
			/// </summary>
			internal const Char ATTRIBUTE_SEPARATOR = '\n';
			internal const int BetaPeriod = 30; // Allow beta versions to run for 30 days then expire
		}
		
		internal enum LICENSE_STATUS
		{
			Success = 0,
			NotInitialized,
			LicenseFileDoesNotExist,
			LicenseInvalid,
		}

		/// <summary>
		/// Returns true only when the library is already loaded into this AppDomain, the signature
		/// file sits beside it, and the signature verifies against the file's bytes. Any exception
		/// counts as failure.
		/// </summary>
		private static bool ValidateIpsLibrary()
		{
			List<Assembly> assemblies = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
			// The name must match exactly, including case. Only the first loaded assembly with
			// that name is checked.
			Assembly licenseAssembly = assemblies.Find(a => a.GetName().Name.Equals(Constants.LICENSE_ASSEMBLY_NAME));
			if (licenseAssembly == null) return false;
			try
			{
				using (RSACryptoServiceProvider signatureVerifier = new RSACryptoServiceProvider())
				{
					signatureVerifier.FromXmlString(Constants.LICENSE_SIGNATURE_PUBLIC_KEY);
					// The hash covers the file on disk at the load location, not the image in
					// memory.
					byte[] assemblyContents = File.ReadAllBytes(licenseAssembly.Location);
					SHA1 hashAlgorithm = new SHA1CryptoServiceProvider();
					byte[] assemblyHashValue = hashAlgorithm.ComputeHash(assemblyContents);

					// Can't determine the location of the signature file at LICENSE_SIGNATURE_FILE, it is actually a property of the license library.
					// But since it's the same directory, we can build an absolute path
					string signatureFilePath = Path.Combine(Path.GetDirectoryName(licenseAssembly.Location), "wcipsl.sig");

					if (!File.Exists(signatureFilePath))
						return false;
					byte[] signature = File.ReadAllBytes(signatureFilePath);
					if (!signatureVerifier.VerifyHash(
						assemblyHashValue,
						Constants.SIGNATURE_ALGORITHM,
						signature))
					{
						return false;
					}
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Names are lower-cased with the invariant culture and trimmed, while values are kept as
		/// they are. Blank names are skipped, and for a repeated name the first value wins.
		/// Example: names "A\nB\na" with values "1\n\n2" give {a:"1", b:""}. A value list shorter
		/// than the name list makes the indexer throw.
		/// </summary>
		int ParseIpsLicenseValues(String nameBuffer, String valueBuffer, char separator)
		{
			_ipsLicenseAttributes.Clear();
			List<String> strNameBufferList =
				new List<String>(nameBuffer.Split(separator));

			List<String> strValueBufferList =
				new List<String>(valueBuffer.Split(separator));

			String t1 = "", t2 = "";
			for (var n = 0; n < strNameBufferList.Count; n++)
			{
				t1 = strNameBufferList[n].ToLower(CultureInfo.InvariantCulture);
				if (!string.IsNullOrEmpty(t1))
				{
					t1 = t1.Trim();
					if (!string.IsNullOrEmpty(t1))
					{
						t2 = strValueBufferList[n];
						String value;
						// some attribute names repeat so the first value found takes priority
						if (!_ipsLicenseAttributes.TryGetValue(t1, out value))
							_ipsLicenseAttributes.Add(t1, t2);
					}
				}
			}

			return _ipsLicenseAttributes.Count;
		}

		private LICENSE_STATUS LoadIpsLicense(String licenseFile)
		{
			// Clearing first means an early return leaves no attributes from an earlier file.
			// ValidateIpsLicenseFile then falls back to its defaults.
			_ipsLicenseAttributes.Clear();

			if (licenseFile.Length == 0)
				return LICENSE_STATUS.LicenseFileDoesNotExist;

			//validate wcipsl.dll to ensure the license library has not been modified
			if (!ValidateIpsLibrary())
				return LICENSE_STATUS.LicenseInvalid;

			string getOut01 = string.Empty;
			String getOut02 = string.Empty;
			wcipsl.IpswitchLicenseAPI.GetAttributeNamesAndValues("1437", licenseFile, ref getOut01, ref getOut02);

			var numElements = ParseIpsLicenseValues(getOut01, getOut02, Constants.ATTRIBUTE_SEPARATOR);

			// A buffer with no usable names is treated the same as a bad license.
			if (numElements == 0)
				return LICENSE_STATUS.LicenseInvalid;

			return LICENSE_STATUS.Success;
		}

		/// <summary>
		///Determines if license file is a valid license library file
		/// </summary>
		/// <param name="licenseFilePath">path to license file in question</param>
		/// <returns>True if valid; false otherwise</returns>
		private bool IsIpsLicenseFile(String licenseFilePath)
		{
			bool isLicenseFile = false;
			LICENSE_STATUS licenseStatus = LICENSE_STATUS.NotInitialized;
			// Loading replaces _ipsLicenseAttributes as a side effect, but the feature flags are
			// not recomputed.
			if (File.Exists(licenseFilePath))
			{
				licenseStatus = LoadIpsLicense(licenseFilePath);
				isLicenseFile = (licenseStatus == LICENSE_STATUS.Success) ? true : false;
			}
			return isLicenseFile;
		}

		struct License
		{
			public DateTime Date;
			public LicenseModes Mode;
			public License(DateTime expiration, LicenseModes mode)
			{
				Date = expiration;
				Mode = mode;
			}
		}
		/// <summary>
		/// Validate license
		/// </summary>
		/// <returns>Expiration date and mode for license</returns>
		private License ValidateIpsLicenseFile()
		{
			// These defaults apply when attributes are absent. With no "licenseexpires" the date
			// is the current local time.
			var result = new License(DateTime.Now, LicenseModes.Freeware);
			String s1, s2;
			if (_ipsLicenseAttributes.TryGetValue("imacrosedition", out s1))
			{
				String s3;
				if (_ipsLicenseAttributes.TryGetValue("licensetype", out s3))
				{
					// Only a "perpetual" license takes its mode from the edition name. Any other
					// license type gives Evaluation. A missing edition or license type leaves
					// Freeware.
					if (String.Compare(s3, "perpetual", StringComparison.OrdinalIgnoreCase) == 0)
					{
						try
						{
							result.Mode = (LicenseModes)Enum.Parse(typeof(LicenseModes), s1, true);
						}
						catch (Exception) //being cautious here. If they can influence this value then they can gain impossible privileges
						{
							result.Mode = LicenseModes.Freeware;
						}
					}
					else
						result.Mode = LicenseModes.Evaluation;
				}
			}
			if (_ipsLicenseAttributes.TryGetValue("licenseexpires", out s2))
			{
				try
				{
					// The date is parsed with the en-US culture, so month/day order is the same
					// whatever the machine culture is.
					result.Date = DateTime.Parse(s2, CultureInfo.CreateSpecificCulture("en-US"));
				}
				catch (Exception) //being cautious here. If they can influence this value then they can gain unintended privileges
				{
					result.Date = DateTime.Now;
				}
			}
			return result;
		}
		#endregion

		/// <summary>
		/// Order matters here. The mode is reset to Freeware first, expiry is judged against
		/// network time, and an expired license is forced back to Freeware before the features are
		/// set.
		/// </summary>
		void ValidateLicense(String key)
		{
			LicenseMode = LicenseModes.Freeware;
			_isExpired = false;
			if (!String.IsNullOrEmpty(key))
			{
				if (IsIpsLicenseFile(key))
				{
					var result = ValidateIpsLicenseFile();
					
						LicenseMode = result.Mode;
						LicenseDate = result.Date;
					_isExpired = LicenseDate < GetNetworkTime();
				}
			}
			if (IsExpired)
				LicenseMode = LicenseModes.Freeware;
			SetFeatures(LicenseMode);
		}

		/// <summary>
		/// This only ever sets flags to true, so it must run once per instance. A second call with
		/// another mode would leave the earlier flags set. A mode not listed here enables nothing.
		/// </summary>
		void SetFeatures(LicenseModes mode)
		{
			switch (mode)
			{
				case LicenseModes.Freeware:
					IsFreeware = true;
					CanRecord = true;
					break;
				case LicenseModes.Personal:
					HasPremiumAddon = true;
					CanRecord = true;
					break;
				case LicenseModes.Professional:
					HasImBrowser = true;
					CanSetHomepage = true;
					IsCliEnabled = true;
					HasPremiumAddon = true;
					HasPremiumCommands = true;
					CanRecord = true;
					break;
				case LicenseModes.Enterprise:
				case LicenseModes.Beta:
					HasImBrowser = true;
					CanSetHomepage = true;
					IsCliEnabled = true;
					CanScript = true;
					HasPremiumAddon = true;
					HasPremiumCommands = true;
					CanRecord = true;
					CanEncrypt = true;
					break;
				case LicenseModes.Evaluation:
					HasPremiumAddon = true;
					HasImBrowser = true;
					IsCliEnabled = true;
					CanScript = true;
					HasPremiumCommands = true;
					CanRecord = true;
					CanEncrypt = true;
					break;
				case LicenseModes.Unregistered:
					HasImBrowser = true;
					IsCliEnabled = true;
					CanScript = true;
					HasPremiumCommands = true;
					CanRecord = true;
					CanEncrypt = true;
					break;
				case LicenseModes.Player:
				case LicenseModes.iDrone:
					HasImBrowser = true;
					CanSetHomepage = true;
					IsCliEnabled = true;
					CanScript = true;
					HasPremiumAddon = true;
					HasPremiumCommands = true;
					break;
			}
		}
		#region Timestamp
		/// <summary>
		/// returns the time from a network time server (NTP not RFC 868 Time)
		/// This is a more reliable expiration method than the general note of setting the date back a day
		/// </summary>
		/// <returns></returns>
		static DateTime GetNetworkTime()
		{
			// Any failure (DNS, socket, timeout or parse) falls back to the local clock.
			try
			{
				//default Windows time server
				const string ntpServer = "time.windows.com";

				// NTP message size (RFC 2030)
				var ntpData = new byte[48];

				//Setting the Leap Indicator, Version Number and Mode values
				//LI = 00 = 0 = no warning
				//VN = 011 = 3 = IPv4 only
				//Mode = 011 = 3 = client	
				ntpData[0] = 0x1B;

				IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList;
				// Only the first resolved address is used. Because the socket below is IPv4, an
				// IPv6 first address fails to connect and ends in the catch.
				var ipEndPoint = new IPEndPoint(addresses[0], 123);
				var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// Receive waits at most 1000 ms. A timeout throws a SocketException, which ends in
				// the catch.
				socket.ReceiveTimeout = 1000;
				socket.Connect(ipEndPoint);

				socket.Send(ntpData);
				socket.Receive(ntpData);
				socket.Close();

				//Offset to get to the "Transmit Timestamp" field (time at which the reply 
				//departed the server for the client, in 64-bit timestamp format."
				//reads the seconds and fraction parts in Big-Endian format
				var offset = ((ulong) ntpData[40] << 24) |
							 ((ulong) ntpData[41] << 16) |
							 ((ulong) ntpData[42] << 8) |
							 ntpData[43];
				var fraction = ((ulong) ntpData[44] << 24) |
							   ((ulong) ntpData[45] << 16) |
							   ((ulong) ntpData[46] << 8) |
							   ntpData[47];
				// Example: seconds 3900000000 with fraction 0x80000000 (half a second) give
				// 3900000000500 ms since 1900.
				var milliseconds = (offset*1000) + ((fraction*1000)/0x100000000L);

				//**UTC** time
				var networkDateTime =
					(new DateTime(1900, 1, 1)).AddMilliseconds((long) milliseconds);
				return networkDateTime;
			}
			catch (Exception)
			{
				return DateTime.Now;
			}
		}

		/// <summary>
		/// returns the (to the second) time the AssemblyInfo was linked (offline)
		/// </summary>
		/// <returns></returns>
		static DateTime GetLinkerTimestamp()
		{
			// Reads the PE header. The int at offset 60 is the header offset, and 8 bytes further
			// on (past the 4-byte signature, Machine and NumberOfSections) is TimeDateStamp, in
			// seconds since the Unix epoch. A header that lies beyond the first 2048 bytes makes
			// ToInt32 throw.
			string filePath = Assembly.GetExecutingAssembly().Location;
			if (string.IsNullOrWhiteSpace(filePath))
			{
				// Location can be empty, for example for assemblies loaded from bytes, so the
				// CodeBase URI is used instead.
				var uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
				filePath = uri.AbsolutePath;
			}
			var b = new byte[2048];
			FileStream s = null;
			try
			{
				s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				s.Read(b, 0, 2048);
			}
			finally
			{
				if (s != null)
					s.Close();
			}
			var i = BitConverter.ToInt32(b, BitConverter.ToInt32(b, 60) + 8);
			var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			DateTime dt = epoch.AddSeconds(i);
			return dt;
		}
		#endregion
		/// <summary>
		/// Determines if the License key is an invalid license file
		/// </summary>
		/// <returns></returns>
		internal bool HasInvalidLicense()
		{
			String defaultLicensePath = RegistrySettings.GetDefaultLicenseKey();
			// True only when the default license file exists and fails validation. A missing file
			// returns false.
			return (File.Exists(defaultLicensePath)) && (!IsIpsLicenseFile(defaultLicensePath));
		}

		internal String GetIpsLicenseFilePath()
		{
			var path = RegistrySettings.GetLicenseKey();
			if (File.Exists(path) && IsIpsLicenseFile(path))
				return path;
			// Returned when the configured license file is missing or does not validate.
			return String.Empty;
		}
	}
}
