/*
 * Lists the editions a license can have, with the Description texts shown in the activation
 * window. ActivateSerial parses edition names from the activation attributes into these members
 * case-insensitively, and CustomInitializeComponents treats Freeware and Beta specially.
 */
namespace FileAccessNativeMessaging
{
    internal enum LicenseModes
    {
        [System.ComponentModel.Description("Trial Version")]
        Unregistered,

        [System.ComponentModel.Description("Free Edition")]
        Freeware,

        [System.ComponentModel.Description("iMacros Personal Edition")]
        Personal,

        [System.ComponentModel.Description("iMacros Professional Edition")]
        Professional,

        [System.ComponentModel.Description("iMacros Enterprise Edition")]
        Enterprise,

        [System.ComponentModel.Description("iMacros Enterprise Player")]
        Player,

        [System.ComponentModel.Description("Evaluation Version")]
        Evaluation,

        [System.ComponentModel.Description("iDrone Edition")]
        iDrone,

        [System.ComponentModel.Description("Beta Version")]
        Beta,
    }
}
