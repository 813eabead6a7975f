/*
 * Turns reason remedies into a ReasonAction that carries the claim suffix and display name. When
 * the action is processed, an empty reason sends it back for input. A filled-in reason is recorded
 * as a device claim under that suffix and success feedback is shown.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using System.Threading.Tasks;

namespace Shared.Client.Logic.Components.UserAction
{

    public class ReasonRemedyHandler(UserActionLifeCycleLogic logic, IDeviceClaimsHandler claimsHandler) : UserActionLifeCycleHandler(logic)
    {
        /// <summary>
        /// Receives the reason claims. The claim is added as soon as a non-empty reason arrives.
        /// </summary>
        private readonly IDeviceClaimsHandler _deviceClaimsHandler = claimsHandler;

        public override Task ConsumeAsync(IConsumable action, ConsumableProperties props)
        {
            if (action is not RemedyReason remedyReason)
            {
                return Task.CompletedTask;
            }

            RemedyProperties remedyProperties = remedyReason.RemedyProperties;
            var reasonAction = new ReasonAction(
                                                    remedyReason.ActionIdentifier,
                                                    remedyProperties.ClaimSuffix,
                                                    remedyReason.Message,
                                                    remedyProperties.DisplayName,
                                                    remedyReason.GroupId
                                                );
            RequestAction(reasonAction, props);
            return Task.CompletedTask;
        }

        public override Task ProcessAsync(IUserAction action)
        {
            if (action is not ReasonAction reasonAction)
            {
                return Task.CompletedTask;
            }

            // Null and empty reasons are both treated as no answer. The action stays open until
            // the user enters text.
            if (string.IsNullOrEmpty(reasonAction.Reason))
            {
                Logic.RequestNewInput(reasonAction);
            }
            else
            {
                _deviceClaimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
                ShowSuccessfulFeedback(action);
            }

            return Task.CompletedTask;
        }
    }
}
