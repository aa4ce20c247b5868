/*
 * Drives an external ipsactive.exe that performs license activation and deactivation, and maps its
 * logged outcome to IpsactiveError. CallIpsactive makes sure the license folder and a copy of the
 * executable exist, builds the arguments, and runs the process to completion. ParseLog then reads
 * activation.log in that folder to get product attributes and the status. A successful activation
 * records the license file path in the registry through SaveIpsLicenseFilePath, and a successful
 * deactivation deletes the file and clears the path. ActivationWindow uses GetLicenseFolder and
 * LicenseFileName to place manually chosen license files at the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;

namespace FileAccessNativeMessaging
{
    /// <summary>
    /// ParseLog maps log tokens to members by a case-sensitive Enum.Parse on the member name.
    /// Several members, such as InvalidSerial, LICENSE_NOFILE and Unknown, are set by this code
    /// rather than parsed. Utils.GetEnumDescription shows the Description texts to the user.
    /// </summary>
    internal enum IpsactiveError
    {
        [System.ComponentModel.Description("The Priveren product license was deactivated on this computer.")]
        SUCCESSFUL_DEACTIVATION,

        [System.ComponentModel.Description("Activation successful.")]
        SUCCESSFUL_ACTIVATION,

        [System.ComponentModel.Description("Online license activation could not be completed because an Internet connection to the Priveren server could not be established. Please try the offline activation.")]
        SUCCESS_LICENSE_OFFLINE,

        [System.ComponentModel.Description("Online license activation could not be completed because an Internet connection to the Priveren server could not be established. Please try the offline activation.")]
        ERROR_OFFLINE_ACTIVATION_FILE,

        [System.ComponentModel.Description("A network error (socket send) has occurred. Please check your network connection and try again, or use the offline activation")]
        ERROR_SOCKET_SEND,

        [System.ComponentModel.Description("A network error (socket receive) has occurred. Please check your network connection and try again, or use the offline activation.")]
        ERROR_SOCKET_RECEIVE,

        [System.ComponentModel.Description("The license does not match your system - please reactivate.")]
        ERROR_LICENSE_SIGNATURE_NOMATCH,

        [System.ComponentModel.Description("The license is invalid - please reactivate.")]
        ERROR_LICENSE_SIGNATURE_NOTFOUND,

        [System.ComponentModel.Description("There was a communication error. Please try again later,or use the offline activation.")]
        SERVER_FAILURE_COMMUNICATION_ERROR,

        [System.ComponentModel.Description("Invalid Activation Key and/or credentials.")]
        SERVER_FAILURE_INVALID_CREDENTIALS,

        [System.ComponentModel.Description("The maximum number of activations allowed for this Serial Number has been reached. Please, deactivate one of the other seats before trying again.")]
        SERVER_FAILURE_MAX_ACTIVATIONS_EXCEEDED,

        [System.ComponentModel.Description("The license you entered does not match this version of iMacros.")]
        SERVER_FAILURE_NOT_LICENSED_FOR_VERSION,

        [System.ComponentModel.Description("The seat name for the mulitple-activation Priveren product license has already been used. Enter a different seat name or deactivate the previous license.")]
        SERVER_FAILURE_DUPLICATE_OR_INVALID_SEAT,

        [System.ComponentModel.Description("Registration required.")]
        SERVER_FAILURE_REGISTRATION_REQUIRED,

        [System.ComponentModel.Description("There is a duplicate email for this activation of iMacros.")]
        SERVER_FAILURE_DUPLICATE_EMAIL,

        [System.ComponentModel.Description("Invalid activation request date. Please set your system's clock to today.")]
        RESPONSE_CODE_INVALID_SYSTEM_DATE,

        [System.ComponentModel.Description("License file not found. You have to activate before deactivating.")]
        LICENSE_NOFILE,

        [System.ComponentModel.Description("It looks like this license file is invalid and you should re-activate.")]
        ERROR_SIGNATURE_NOT_FOUND,

        [System.ComponentModel.Description("The entered code is not a valid Priveren Serial Number.")]
        InvalidSerial,

        [System.ComponentModel.Description("There was an installation problem. Please reinstall iMacros FileAccess.")]
        IpsactiveNotInstalled,

        [System.ComponentModel.Description("The license file could not be saved. Please use manual activation.")]
        CannotSaveLicenseFile,

        [System.ComponentModel.Description("An unknown error ocurred. Please contact support.")]
        Unknown,
    }

    internal static class IpsactiveHelper
    {
        private static class Constants
        {
            /// <summary>
            /// ParseLog stops capturing the return buffer at the RequestEnd line and starts it at
            /// the ReturnBuffer line.
            /// </summary>
            public const string RequestBegin = " ***************************************REQUEST BEGIN***********************************************************************";
            public const string RequestEnd = " ***************************************REQUEST END***********************************************************************";
            public const string LicenseFile = "iMacrosFileAccessLicense.txt";
            public const string ReturnBuffer = "Return buffer:";
            public const string MsgNoFile = "Activation was successful, but iMacros could not find {0}";
            public const string Ipsactive = "ipsactive.exe";
        }

        /// <summary>
        /// Gets the path for the ipsactive.exe file
        /// </summary> 
        /// <returns>The directory containing the executable</returns> 
        private static string GetAssemblyPath()
        {
            // The directory of the loaded assembly is where ipsactive.exe is expected to ship.
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().Location;

            return Path.GetDirectoryName(codeBase);
        }

        /// <summary>
        /// Parse the result of an Ipsactive call 
        /// </summary> 
        /// <returns>Key value pairs of product attributes</returns> 
        private static Dictionary<string, string> ParseLog(string logPath, out IpsactiveError status)
        {
            Dictionary<string, string> returnDictionary = new Dictionary<string, string>();
            // When the log exists, the Enum.Parse below always overwrites this initial value.
            status = IpsactiveError.SUCCESSFUL_ACTIVATION;

            if (!File.Exists(logPath))
            {
                // With no log there is nothing to parse, so the result is Unknown with empty
                // attributes.
                status = IpsactiveError.Unknown;
                return returnDictionary;
            }

            List<String> result = new List<string>();
            // Matches a line starting with "[", an optional "Error:" prefix, then upper-case
            // letters, underscores, commas or spaces up to "]". For example, "[Error:
            // SERVER_FAILURE_INVALID_CREDENTIALS]" captures that name.
            Regex regStatus = new Regex(@"^\[(?:Error:\s*)?([A-Z_,\s]{1,})\]");

            string activationResult = string.Empty;
            // Reads as UTF-8, and a byte order mark, if present, selects the encoding.
            using (StreamReader reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read), System.Text.Encoding.UTF8, true))
            {
                bool hasResult = false;
                // Each ReturnBuffer line clears the list and starts collecting, and the RequestEnd
                // line stops it, so only the last buffer in the log survives. A status line
                // overwrites activationResult each time, so the last one wins.
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();
                    if (line.Contains(Constants.ReturnBuffer))
                    {
                        hasResult = true;
                        result.Clear();
                    }
                    if (line.Contains(Constants.RequestEnd))
                        hasResult = false;
                    if (hasResult)
                        result.Add(line.Trim());

                    if (regStatus.IsMatch(line))
                        activationResult = regStatus.Match(line).Groups[1].Value;
                }
            }

            if (result.Count > 0)
            {
                // Pairs lie between the first and last dash separator lines. For ["Return
                // buffer:", "-----------------", "A=1", "B=2", "-----------------"], start is 2
                // and end is 3, which yields A and B. With no separator, start is 0 and end is -2,
                // so the loop never runs.
                var start = result.IndexOf("-----------------") + 1;
                var end = result.LastIndexOf("-----------------") - 1;
                for (var e = start; e <= end; e++)
                {
                    // Only the text before the first '=' and the piece after it are used.
                    var kv = result[e].Split('=');
                    returnDictionary.Add(kv[0], kv[1]);
                }
            }

            // determine the outcome of Ipsactive call
            string lastStatus = activationResult.Split(',').LastOrDefault();
            // The last comma-separated token decides the status. An empty activationResult makes
            // Enum.Parse throw, which gives Unknown.
            try
            {
                status = (IpsactiveError)Enum.Parse(typeof(IpsactiveError), lastStatus);
            }
            catch (Exception)
            {
                status = IpsactiveError.Unknown;
            }

            // delete the log
            try
            {
                // Only a successful activation removes the log; every other outcome, deactivation
                // included, keeps it.
                if (status == IpsactiveError.SUCCESSFUL_ACTIVATION)
                    File.Delete(logPath);
            }
            catch (Exception)
            {
            }

            return returnDictionary;
        }

        /// <summary>
        /// The fixed name of the license file inside the license folder.
        /// </summary>
        public static string LicenseFileName
        {
            get
            {
                return Constants.LicenseFile;
            }
        }

        /// <summary>
        /// Runs the process for activation by default, or for deactivation when activate is false.
        /// Returns the parsed status and fills attributes from the log.
        /// </summary>
        internal static IpsactiveError CallIpsactive(string serial, out Dictionary<string, string> attributes, bool activate = true)
        {
            attributes = new Dictionary<string, string>();

            string licDir = string.Empty;

            try
            {
                licDir = GetLicenseFolder();
            }
            catch (Exception)
            {
                // A folder that can't be created in either location is reported as
                // CannotSaveLicenseFile.
                return IpsactiveError.CannotSaveLicenseFile;
            }

            string filePath = Path.Combine(licDir, LicenseFileName);
            // The activation arguments include the serial and the license file path in the license
            // folder.
            string args = string.Format("/rrn {0} /sn {1} /ss /a /pd \"iMacros\" /url \"http://license.example/pla/activation.aspx\" /lo \"{2}\"", CommonConstants.IpsactiveRrn, serial, filePath);

            string exePath = Path.Combine(licDir, Constants.Ipsactive);
            // The executable is copied from the assembly directory into the license folder when
            // missing there. It then runs with that folder as its working directory, and ParseLog
            // reads activation.log from the same folder.
            if (!File.Exists(exePath))
            {
                string assemblyPath = Path.Combine(GetAssemblyPath(), Constants.Ipsactive);
                File.Copy(assemblyPath, exePath, true);
            }

            // Deactivation uses the license path stored in the registry and no serial. An empty
            // stored path returns LICENSE_NOFILE before anything runs.
            if (!activate)
            {
                filePath = CommonLicenseManager.Instance.GetIpsLicenseFilePath();
                if (string.IsNullOrEmpty(filePath))
                    return IpsactiveError.LICENSE_NOFILE;
                args = string.Format("/rrn {0} /ss /d /pd \"iMacros\" /url \"http://license.example/pla/activation.aspx\" /li \"{1}\"", CommonConstants.IpsactiveRrn, filePath);
            }
            var psi = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = exePath,
                Arguments = args,
                UseShellExecute = false,
                WorkingDirectory = licDir
            };

            if (File.Exists(psi.FileName))
            {
                var process = System.Diagnostics.Process.Start(psi);
                // Blocks the caller until the process exits, with no timeout.
                process.WaitForExit();

                IpsactiveError status = IpsactiveError.Unknown;
                attributes = ParseLog(Path.Combine(licDir, "activation.log"), out status);

                if (status == IpsactiveError.SUCCESSFUL_ACTIVATION)
                {
                    // Activation counts as successful only if the path can be recorded;
                    // SaveIpsLicenseFilePath returns false when the file isn't there, which turns
                    // the result into Unknown.
                    if (activate && !SaveIpsLicenseFilePath(filePath, false))
                    {
                        status = IpsactiveError.Unknown;
                    }
                }
                // Deletes the license file and stores an empty path.
                if (status == IpsactiveError.SUCCESSFUL_DEACTIVATION)
                    SaveIpsLicenseFilePath(filePath, true);

                return status;
            }

            return IpsactiveError.IpsactiveNotInstalled;
        }

        /// <summary>
        /// Tries a folder under local application data, then falls back to a dot-prefixed folder in
        /// the user profile. If both fail, the exception reaches the caller. CreateDirectory does
        /// nothing when the folder already exists.
        /// </summary>
        internal static string GetLicenseFolder()
        {
            string licDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priveren", "iMacros");
            try
            {
                Directory.CreateDirectory(licDir);
            }
            catch (Exception)
            {
                // Fall back to a hidden folder in the user profile
                try
                {
                    string licDir2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), string.Format(@".{0}", "Priveren"));
                    Directory.CreateDirectory(licDir2);
                    licDir = licDir2;
                }
                catch (Exception)
                {
                    throw;
                }
            }

            return licDir;
        }
        /// <summary>
        /// With clear, it deletes the file and stores an empty path. Without clear, it stores the
        /// path only if the file exists and returns false otherwise.
        /// </summary>
        internal static bool SaveIpsLicenseFilePath(string filePath, bool clear = false)
        {
            bool result = false;

            if (clear)
            {
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    filePath = string.Empty;
                }
                catch
                {
                    // If deletion throws, filePath keeps its value, so the branch below stores it
                    // again when the file is still present.
                    result = false;
                }
            }

            if (filePath.Length == 0)
            {
                // Passing the current alternate flag lets SetLicenseKey empty the alternate value
                // and switch the flag off.
                RegistrySettings.SetLicenseKey(filePath, RegistrySettings.IsUsingAlternateLicense);
                result = true;
            }
            else if (File.Exists(filePath))
            {
                // An invalid current license switches storage to the alternate registry value.
                RegistrySettings.SetLicenseKey(filePath, CommonLicenseManager.Instance.HasInvalidLicense());
                result = true;
            }

            return result;
        }
    }
}
