using Shared.Client.Logic.Components.Login.Tasks;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A one-time-password prompt (typed, RADIUS, push or FIDO2). The seed fills the kind-specific data
/// in <c>IOtpSeed.InitializeAction</c>; the UI fills <see cref="Otp"/> or <see cref="Fido2Pin"/>.
/// </summary>
public class OtpAction : UserAction
{
    public OtpAction(string id, string message, RemedyProperties remedyProperties, string groupId = null, bool dismissable = false)
        : base(id, message, null, groupId, dismissable)
    {
        RemedyProperties = remedyProperties;
        OriginalMessage = message;
    }

    public override string Type => "otp";

    public RemedyProperties RemedyProperties { get; }

    /// <summary>The message as received, before the seed filled its placeholders.</summary>
    public string OriginalMessage { get; }

    /// <summary>True until the seed has been fetched.</summary>
    public bool Initializing { get; set; } = true;

    public bool IsFido2 { get; internal set; }

    public bool IsPush { get; internal set; }

    public bool NotSupported { get; set; }

    public string Otp { get; set; }

    public string RadiusState { get; internal set; }

    public int Timeout { get; internal set; }

    public bool SendPassword { get; internal set; }

    public string Fido2Pin { get; set; }

    public bool Fido2PinRequired { get; set; }

    public ErrorMessage ExtraErrorMessage { get; set; }

    public PushOtpTask PushTask { get; set; }

    public void ResetEvents() => ResetInputEvents();

    /// <summary>As the on-boarding OTP action: a not-supported notice stays; otherwise both errors go.</summary>
    public override void RemoveErrorMessage()
    {
        if (NotSupported)
        {
            return;
        }

        base.RemoveErrorMessage();
        ExtraErrorMessage = null;
    }
}
