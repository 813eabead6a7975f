namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class RenewCertificatePinAction : RenewUserAction
{
    public override string Type => "renewCertificatePin";

    /// <summary>The smart card PIN, filled by the UI.</summary>
    public string Pin { get; set; }
}
