/*
 * Exposes the client's handlers to the VPN driver over JSON-RPC: each public method is bound to a
 * wire method name by its attribute, and every call is passed on, unchanged or with a small
 * conversion, to the VpnDriverCommunication instance given at construction. The class keeps no
 * state of its own, so the order and threading of events depend on how the JSON-RPC link
 * dispatches incoming calls.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using StreamJsonRpc;
using Shared.Vpn;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnDriverRpcService
{
    private VpnDriverCommunication _vpnDriverCommunication;

    public VpnDriverRpcService(VpnDriverCommunication vpnDriverCommunication)
    {
        this._vpnDriverCommunication = vpnDriverCommunication;
    }

    [JsonRpcMethod("error")]
    public void Error(int code, string message)
    {
        // The integer is cast straight to VpnErrorCode with no range check, so a code the enum
        // does not define is passed on as its raw number.
        _vpnDriverCommunication.HandleError((VpnErrorCode)code, message);
    }

    [JsonRpcMethod("status")]
    public void Status(string id, Dictionary<string, SiteStatus> sites, string ip4 = null, string ip6 = null)
    {
        // The id argument lets the driver's named parameter bind, but it is not forwarded.
        _vpnDriverCommunication.HandleOnStatusDelegate(sites, ip4, ip6);
    }

    [JsonRpcMethod("log")]
    public void Log(string message)
    {
        _vpnDriverCommunication.HandleOnLogDelegate(message);
    }

    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendToMessage(VpnSendToContract contract)
    {
        _vpnDriverCommunication.HandleOnSendToMessage(contract.id, contract.siteId, contract.message);
    }

    [JsonRpcMethod("send-to-error")]
    public void SendToError(string id, string siteId)
    {
        _vpnDriverCommunication.HandleOnSendToError(id, siteId);
    }

    [JsonRpcMethod("pause")]
    public void Pause()
    {
        _vpnDriverCommunication.HandlePauseResume(true);
    }

    [JsonRpcMethod("resume")]
    public void Resume()
    {
        _vpnDriverCommunication.HandlePauseResume(false);
    }

    [JsonRpcMethod("network-idle-status")]
    public void NetworkIdleStatus(uint idle)
    {
        _vpnDriverCommunication.HandleNetworkIdleStatus(idle);
    }

    [JsonRpcMethod("hello")]
    public void Hello()
    {
        _vpnDriverCommunication.HandleHello();
    }
}
