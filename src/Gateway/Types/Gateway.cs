/*
 * Immutable gateway endpoint of id, address, protocol and weight, mapped to lower-case JSON names,
 * with value equality over all four fields; ToString lists them for logging.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

[SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
public readonly struct Gateway
{
    public Gateway(string id, string address, string protocol, int weight)
    {
        Id = id;
        Address = address;
        Protocol = protocol;
        Weight = weight;
    }

    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("address")]
    public string Address { get; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; }

    [JsonPropertyName("weight")]
    public int Weight { get; }

    public override string ToString()
    {
        return $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";
    }

    private bool Equals(Gateway other)
    {
        return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj)) return false;
        return obj is Gateway gateway && Equals(gateway);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Starts from Weight and folds in Protocol, Address and Id, multiplying by 397 and
            // XOR-ing at each step. Unchecked lets overflow wrap, and a null string adds 0,
            // consistent with Equals.
            var hashCode = Weight;
            hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
            hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            return hashCode;
        }
    }

    /// <summary>
    /// Compares by value through Equals, so two default instances are equal.
    /// </summary>
    public static bool operator ==(Gateway left, Gateway right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(Gateway left, Gateway right)
    {
        return !left.Equals(right);
    }
}
