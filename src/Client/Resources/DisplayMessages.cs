/*
 * Fixed English texts, each returned by a static read-only property; none of them reads the UI
 * culture, so the language I18NHelper sets does not change them.
 */
namespace Shared.Client.Resources;

/// <summary>
/// Texts shown to the user.
/// </summary>
public static class DisplayMessages
{
    /// <summary>
    /// Each read returns the same string literal.
    /// </summary>
    public static string ApiIncompatibleError => "This client version is not compatible with the controller. Please update the client.";
    public static string CertificateLibraryError => "The smart card library could not be loaded.";
    public static string CertificateNotSupported => "Certificate authentication is not supported on this platform.";
    public static string ControllerConnectionError => "Could not connect to the controller.";
    public static string CouldNotEstablishConnection => "Could not establish a connection. Please check your network.";
    public static string DefaultOnBoardingOtpMessage => "Please enter the one-time password.";
    public static string DefaultOnBoardingOtpPushMessage => "Please confirm the sign-in on your device.";
    public static string FIDO2InternalError => "The security key sign-in failed.";
    public static string FIDO2UnsupportedPlatform => "Security keys are not supported on this platform.";
    public static string InternalError => "An internal error occurred.";
    public static string InvalidCertificateError => "The controller's certificate could not be verified.";
    public static string InvalidCertificatePinError => "The PIN is not correct.";
    public static string InvalidClaimsToken => "Your sign-in is no longer valid. Please sign in again.";
    public static string InvalidConfigurationUpdate => "The profile configuration update could not be applied";
    /// <summary>
    /// Same words as the text above it, with the advice to contact the administrator added.
    /// </summary>
    public static string InvalidConfigurationUpdateContactAdmin => "The profile configuration update could not be applied. Please contact your administrator.";
    public static string InvalidIdentityProvider => "The identity provider was not found on the controller.";
    public static string LicenseError => "The user license limit has been reached. Please contact your administrator.";
    public static string LoginFailed => "Sign-in failed.";
    public static string NoEntitlementToken => "You are not entitled to any site.";
    public static string NotAController => "The address does not belong to a controller.";
    public static string OnBoardingFailedError => "On-boarding failed.";
    public static string OnBoardingLoginFailed => "Sign-in after on-boarding failed.";
    /// <summary>
    /// Also the closing sentence of LicenseError and InvalidConfigurationUpdateContactAdmin.
    /// </summary>
    public static string PleaseContactYourAdministrator => "Please contact your administrator.";
    public static string RadiusReEnter => "Please enter the one-time password again.";
}
