namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens a new text stream to a peer (for JSON-RPC).
/// </summary>
public interface ITextCommunicationFactory
{
    System.IO.Stream Create();
}
