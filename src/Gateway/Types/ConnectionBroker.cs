/*
 * Immutable broker identity made of an id and an address, named "id" and "address" in JSON, with
 * value equality over both fields.
 */
using System;
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types;

public readonly struct ConnectionBroker
{
    public ConnectionBroker(string id, string address)
    {
        Id = id;
        Address = address;
    }

    [JsonPropertyName("id")]
    public string Id { get; }

    [JsonPropertyName("address")]
    public string Address { get; }

    public override string ToString()
    {
        return $"Id: {Id}, Address: {Address}";
    }

    private bool Equals(ConnectionBroker other)
    {
        return string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
    }

    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
        {
            return false;
        }

        return obj is ConnectionBroker broker && Equals(broker);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Combines the two string hashes with multiplier 397 in unchecked arithmetic, so
            // overflow wraps. A null field contributes 0, consistent with Equals, which treats two
            // nulls as equal.
            return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
        }
    }

    public static bool operator ==(ConnectionBroker left, ConnectionBroker right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(ConnectionBroker left, ConnectionBroker right)
    {
        return !left.Equals(right);
    }
}
