/*
 * Owns the JSON-RPC link to the VPN driver. Connect builds a text transport from the factory,
 * attaches the VpnDriverRpcService as the target for incoming calls and starts listening.
 * Notification and Request send outgoing calls. Every public method takes the same lock, so
 * connecting, closing and sending never overlap, and a second Connect replaces the old link.
 * OnDisconnected reports when the live link drops.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

public class VpnRpc
{
    private VpnDriverRpcService _rpcService;
    private ITextCommunicationFactory _vpnDriverCommunicationFactory;
    private JsonRpc _rpc;
    private readonly object _threadLock;

    public VpnRpc(VpnDriverRpcService service, ITextCommunicationFactory vpnDriverCommunicationFactory)
    {
        _rpcService = service;
        _vpnDriverCommunicationFactory = vpnDriverCommunicationFactory;
        _threadLock = new object();
    }

    public event DisconnectedDelegate OnDisconnected;

    public void Close()
    {
        lock (_threadLock)
        {
            if (_rpc == null)
            {
                Log.Warn("RPC not started");
                return;
            }

            // The handler is unhooked before Dispose, so a deliberate close does not raise
            // OnDisconnected; only a link that drops while hooked does.
            _rpc.Disconnected -= RpcOnDisconnected;
            _rpc.Dispose();
            _rpc = null;
        }
    }

    public void Connect()
    {
        lock (_threadLock)
        {
            if (_rpc != null)
            {
                Log.Debug("RPC already started");
                Close();
                _rpc = null;
            }
            
            try
            {
                var vpnDriverCommunication = _vpnDriverCommunicationFactory.Create();
                _rpc = JsonRpcFactory.CreateJsonRpc(vpnDriverCommunication, "VpnRpc", _rpcService);
                _rpc.Disconnected += RpcOnDisconnected;
                _rpc.StartListening();
            }
            catch (InvalidOperationException e)
            {
                // Both failure paths rethrow as IOException with the original as the inner
                // exception, so callers handle one exception type for any setup failure.
                throw new IOException(e.Message, e);
            }
            catch (Exception e)
            {
                throw new IOException(e.Message, e);
            }
        }
    }

    private void RpcOnDisconnected(object sender, JsonRpcDisconnectedEventArgs e)
    {
        OnDisconnected?.Invoke();
    }

    public void Notification(string method, object parameter)
    {
        lock (_threadLock)
        {
            if (parameter == null)
            {
                // Forget starts the notification without awaiting it, so send failures never reach
                // the caller; with no link the call does nothing.
                _rpc?.NotifyAsync(method).Forget();
                return;
            }

            _rpc?.NotifyWithParameterObjectAsync(method, parameter).Forget();
        }
    }

    public void Request(string method, object parameters, int? timeoutMilliseconds) 
    {
        lock (_threadLock)
        {
            using (var ts = CommunicationHelper.GetTimeoutTokenSource(timeoutMilliseconds))
            {
                // Blocks until the driver answers or the timeout token cancels, in which case Wait
                // throws OperationCanceledException; with no link nothing is sent.
                _rpc?.InvokeWithParameterObjectAsync(method, parameters, ts.Token).Wait(ts.Token);
            }
        }
    }

    public T Request<T>(string method, object parameters)
    {
        lock (_threadLock)
        using (var ts = CommunicationHelper.GetTimeoutTokenSource())
        {
            // Unlike the other calls, this one needs Connect to have run first, and reading Result
            // blocks while the lock is held.
            var task = _rpc.InvokeWithParameterObjectAsync<T>(method, parameters, ts.Token);
            return task.Result;
        }
    }
    
    public delegate void DisconnectedDelegate();
}
