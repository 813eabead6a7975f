/*
 * Checks the UI action types without a controller: how a user action reports submits and cancels
 * through its events, which error messages an action clears, how ActionCenter keeps its pending
 * list and finishes removed actions, and how the RADIUS message placeholder is filled in or
 * dropped.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Xunit;

namespace Shared.Client.Logic.Tests;

public class ActionTests
{
    [Fact]
    public void UserActionSubmitAndCancelRaiseTheirEvents()
    {
        var action = new ReasonAction("r1", "suffix", "Why?", "Portal", "g1");
        var seen = new List<string>();
        action.OnStateUpdated += () => seen.Add($"state:{action.State}");
        action.OnUserInput += () => seen.Add("input");
        action.OnCancel += () => seen.Add("cancel");

        // Each Submit sets the state to UserInputReceived, raising OnStateUpdated, and then raises
        // OnUserInput. A repeated Submit does both again.
        action.Submit();
        action.Submit();
        // Cancel raises only OnCancel and leaves the state at UserInputReceived.
        action.Cancel();

        // The state is set before the input event, and every answer is reported.
        Assert.Equal(new[] { "state:UserInputReceived", "input", "state:UserInputReceived", "input", "cancel" }, seen);
        Assert.Equal(ActionState.UserInputReceived, action.State);
    }

    [Fact]
    public void ErrorMessagesAreRemovedUnlessTheOtpIsNotSupported()
    {
        var otp = new OtpAction("o1", "Code", new RemedyProperties())
        {
            ErrorMessage = new ErrorMessage("wrong"), ExtraErrorMessage = new ErrorMessage("extra")
        };
        // RemoveErrorMessage clears both the main and the extra message.
        otp.RemoveErrorMessage();
        Assert.Null(otp.ErrorMessage);
        Assert.Null(otp.ExtraErrorMessage);

        otp.ErrorMessage = new ErrorMessage("no FIDO2");
        // With NotSupported set, RemoveErrorMessage keeps ErrorMessage, so the unsupported notice
        // outlives the clearing.
        otp.NotSupported = true;
        otp.RemoveErrorMessage();
        Assert.Equal("no FIDO2", otp.ErrorMessage.Message);

        var login = new CredentialsLoginAction { ErrorMessage = new ErrorMessage("bad password") };
        ((IAction)login).RemoveErrorMessage();
        Assert.Null(login.ErrorMessage);
    }

    [Fact]
    public void ActionCenterKeepsPendingActionsAndFinishesRemovedOnes()
    {
        var center = new ActionCenter();
        var updates = 0;
        center.OnPendingConsumerActionsUpdated += () => updates++;
        var message = new DisplayMessageAction("m1", "Hello", null);
        var login = new CredentialsLoginAction();

        // Requesting an action that is already pending adds no second entry but still raises
        // OnPendingConsumerActionsUpdated. Three requests give three updates and two pending
        // actions, in request order.
        center.RequestNewInput(message);
        center.RequestNewInput(login);
        center.RequestNewInput(message);

        Assert.Equal(3, updates);
        Assert.Equal(new IAction[] { message, login }, center.GetPendingConsumerActions());
        Assert.Same(message, center.GetUserActionFromId("m1"));
        Assert.Null(center.GetUserActionFromId("other"));

        var states = new List<ActionState>();
        message.OnStateUpdated += () => states.Add(message.State);
        // The first removal marks the action Done and raises one update. The second finds nothing
        // to remove and raises neither.
        center.RemoveRequest(message);
        center.RemoveRequest(message);

        Assert.Equal(4, updates);
        Assert.Equal(new[] { ActionState.Done }, states);
        Assert.Equal(new IAction[] { login }, center.GetPendingConsumerActions());
        Assert.Null(center.GetUserActionFromId("m1"));
    }

    [Fact]
    public void RadiusPlaceholderTakesTheChallengeMessageOrIsDropped()
    {
        // The placeholder as the controller writes it, and as the push on-boarding handler strips it.
        const string text = "Server says: %RADIUS_MESSAGE%";
        Assert.Equal("Server says: Enter code", RadiusChallenge.ReplaceRadiusMessagePlaceholder(text, new RadiusChallenge("Enter code", "s", 30, "numeric")));
        // NoSeed has no challenge message, so the placeholder becomes an empty string.
        Assert.Equal("Server says: ", RadiusChallenge.ReplaceRadiusMessagePlaceholder(text, new NoSeed("numeric")));
        // Null text gives null, even without a seed.
        Assert.Null(RadiusChallenge.ReplaceRadiusMessagePlaceholder(null, null));
    }
}
