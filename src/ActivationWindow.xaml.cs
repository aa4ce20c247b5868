/*
 * Runs a dialog that activates a serial, deactivates the current license, or installs a license
 * file, depending on the constructor flag and the license mode that CommonLicenseManager reports.
 * The constructor stores the requested mode, then CustomInitializeComponents sets button captions,
 * visibility and the status text from that mode. BtnActivate_Click goes either to Deactivate or to
 * ActivateSerial, and both end in IpsactiveHelper.CallIpsactive. The Description text of the
 * resulting enum value is shown in lblResult. BtnFileActivation_Click replaces the license file in
 * the license folder with a file the user picks, then records its path through
 * IpsactiveHelper.SaveIpsLicenseFilePath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace FileAccessNativeMessaging
{
    /// <summary>
    /// Interaction logic for ActivationWindow.xaml
    /// </summary>
    public partial class ActivationWindow : Window
    {
        private static class Constants
        {
            /// <summary>
            /// IsValidSerial checks the upper-cased input against this length before it runs the
            /// regex.
            /// </summary>
            public const int KeyLength = 23;
        }

        /// <summary>
        /// True means the window activates and false means it deactivates;
        /// CustomInitializeComponents can switch it to true, and BtnActivate_Click branches on it.
        /// </summary>
        private bool _isActivate = false;

        public ActivationWindow(bool isActivate)
        {
            _isActivate = isActivate;

            // Must run before CustomInitializeComponents, because the named controls only exist
            // after it.
            InitializeComponent();

            CustomInitializeComponents();
        }

        private void CustomInitializeComponents()
        {
            // Placeholders: {0} is the license mode description, {1} a newline and {2} the license
            // date in short date form. Each message uses only some of them, which string.Format
            // allows.
            string message = "Your license:{1}{0}";

            if (!_isActivate)
            {
                // A freeware license has nothing to deactivate, so a deactivate request falls back
                // to activation; any other mode turns the activate button into a deactivate
                // button.
                if (CommonLicenseManager.Instance.LicenseMode == LicenseModes.Freeware)
                    _isActivate = true;
                else
                    btnActivate.Content = "Deactivate";
            }

            if (CommonLicenseManager.Instance.LicenseMode != LicenseModes.Freeware)
            {
                // Example: a Personal license opened in activation mode shows the Cancel text, a
                // newline, then the Personal description.
                message = _isActivate ? "Or Cancel to use your current license:{1}{0}" : "Press Deactivate to deactivate your current license or Cancel to use it:{1}{0}";
                btnFileActivation.Visibility = Visibility.Hidden;
            }

            // Beta overrides the settings above, leaving only the expiry text and an OK button.
            if (CommonLicenseManager.Instance.LicenseMode == LicenseModes.Beta)
            {
                message = "You are using a beta build which expires on {2}. After that please install a release version.";
                btnActivate.Visibility = Visibility.Hidden;
                btnFileActivation.Visibility = Visibility.Hidden;
                btnCancel.Content = "OK";
                txtActivationKey.IsEnabled = false;
            }


            lblResult.Text = string.Format(CultureInfo.InvariantCulture,
                message,
                Utils.GetEnumDescription(CommonLicenseManager.Instance.LicenseMode),
                Environment.NewLine, CommonLicenseManager.Instance.LicenseDate.ToString("d"));
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            string key = txtActivationKey.Text.Trim();
            IpsactiveError result;

            // Deactivation disables the button for the rest of the dialog, shows the outcome text
            // and relabels Cancel as OK.
            if (!_isActivate)
            {
                btnActivate.IsEnabled = false;
                result = Deactivate();
                lblResult.Text = Utils.GetEnumDescription(result);
                btnCancel.Content = "OK";
                return;
            }

            // Empty input does nothing and leaves the button enabled.
            if (string.IsNullOrEmpty(key)) return;

            var licenseMode = LicenseModes.Freeware;
            // CallIpsactive blocks the UI thread until the external process exits; the button is
            // re-enabled only on failure.
            btnActivate.IsEnabled = false;
            result = ActivateSerial(key, out licenseMode);

            if (result == IpsactiveError.SUCCESSFUL_ACTIVATION)
            {
                // On success the label shows the edition chosen by ActivateSerial, for example the
                // Evaluation description for a non-perpetual license.
                lblResult.Text = Utils.GetEnumDescription(licenseMode);
                btnCancel.Content = "OK";
            }
            else
            {
                lblResult.Text = Utils.GetEnumDescription(result);
                btnActivate.IsEnabled = true;
                btnCancel.Content = "Cancel";
            }

            lblResult.Visibility = Visibility.Visible;

        }

        private IpsactiveError Deactivate()
        {
            Dictionary<string, string> res;

            string key = txtActivationKey.Text.Trim();

            // With activate false, CallIpsactive rebuilds the arguments from the stored license
            // file path, so the serial typed here does not reach the command line.
            return IpsactiveHelper.CallIpsactive(key,out res, false);

        }

        /// <summary>
        /// Checks the serial's format, runs the activation, and on success derives the license mode
        /// from the attributes the run returns.
        /// </summary>
        private static IpsactiveError ActivateSerial(string serial, out LicenseModes licenseMode)
        {
            // Freeware is reported whenever the attributes are missing or don't parse.
            licenseMode = LicenseModes.Freeware;

            if (!IsValidSerial(serial))
                return IpsactiveError.InvalidSerial;

            var result = IpsactiveHelper.CallIpsactive(serial, out var attributes);
            if (result == IpsactiveError.SUCCESSFUL_ACTIVATION)
            {
                // Both iMacrosEdition and LicenseType must be present. Any LicenseType other than
                // Perpetual gives Evaluation whatever the edition. With Perpetual, an edition of
                // "professional" parses case-insensitively to Professional, and a name not in the
                // enum throws, which is swallowed, leaving Freeware.
                if (attributes.TryGetValue("iMacrosEdition", out var licenseModeString))
                {
                    if (attributes.TryGetValue("LicenseType", out var licenseType))
                    {
                        if (licenseType == "Perpetual")
                        {
                            try
                            {
                                licenseMode = (LicenseModes)Enum.Parse(typeof(LicenseModes), licenseModeString, true);
                            }
                            catch (Exception)
                            {

                            }
                        }
                        else
                            licenseMode = LicenseModes.Evaluation;
                    }

                }
            }
            return result;
        }

        /// <summary>
        /// Upper-casing first lets lower-case input pass. The result then needs exactly 23
        /// characters, each a Unicode upper-case letter or decimal digit, so a dash anywhere fails.
        /// </summary>
        private static bool IsValidSerial(string serial)
        {
            var key = serial.ToUpperInvariant();
            var result = key.Length == Constants.KeyLength;
            if (result)
            {
                Regex reg = new Regex(@"^[\p{Lu}\p{Nd}]{23}$");
                result = reg.IsMatch(key);
            }

            return result;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// If the existing license file can't be deleted, the handler returns without any message.
        /// Otherwise the user's pick is moved into place, or copied when the move is refused.
        /// </summary>
        private void BtnFileActivation_Click(object sender, RoutedEventArgs e)
        {
            string filePath = string.Empty;

            filePath = Path.Combine(IpsactiveHelper.GetLicenseFolder(), IpsactiveHelper.LicenseFileName);
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
            }
            catch (Exception)
            {
                return;
            }

            var dlg = new OpenFileDialog();
            dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.Multiselect = false;

            var result = dlg.ShowDialog();
            if (result == true)
            {
                try
                {
                    File.Move(dlg.FileName, filePath);
                }
                catch (UnauthorizedAccessException)
                {
                    // Copying leaves the source file where it was.
                    File.Copy(dlg.FileName, filePath);
                }
                catch (Exception)
                {
                    lblResult.Text = "iMacros could not move the license file to your Application Data folder. Please try activation.";
                }
            }

            // This runs even when the dialog was cancelled. The old file is already gone then, so
            // the call returns false and no success text appears.
            if (IpsactiveHelper.SaveIpsLicenseFilePath(filePath, false))
            {
                lblResult.Text = "New license file is ready to be used.";
                btnCancel.Content = "OK";
            }

        }
    }
}
