/*
 * Makes ServiceResponse throw an onboarding-specific exception, so onboarding actions without
 * their own override fail differently from LoginAction's generic unsupported-provider exception.
 */
using Shared.Client.App.Interfaces;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class OnboardingLoginAction : LoginAction
    {
        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException($"On-boarding with two-factor authentication is not supported");
        }
    }
}
