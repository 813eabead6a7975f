/*
 * Carries one password-remedy answer to the validation call. Each factory fills the remedy
 * properties and only the one field for its sign-in kind, leaving the others null. Credentials
 * sets Password, Saml sets SamlToken, Certificate sets SignedData and Oidc sets IdToken.
 * AccessToken is set by none of them.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
        public string Password { get; set; }
        public string SamlToken { get; set; }
        public string IdToken { get; set; }
        public string AccessToken { get; set; }
        public SignedData SignedData { get; set; }

        public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
        {
            return new EnterPasswordInfo
            {
                Password = password,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
        {
            return new EnterPasswordInfo
            {
                SamlToken = samlToken,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
        {
            return new EnterPasswordInfo
            {
                SignedData = signedData,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Oidc(RemedyProperties remedyProperties, string idToken)
        {
            return new EnterPasswordInfo
            {
                IdToken = idToken,
                RemedyProperties = remedyProperties
            };
        }

        /// <summary>
        /// Only the remedy properties are printed, so the password, tokens and signed data never
        /// appear in this string.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }
}
