namespace Shared.Client.Resources;

/// <summary>
/// Texts for a failed sign-in; subclasses word them for their kind of sign-in.
/// </summary>
public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => "The user name or password is not correct.";
}
