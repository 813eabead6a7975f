namespace Shared.Service.Exceptions;

/// <summary>
/// A login action cannot be answered by the service for this identity provider.
/// </summary>
public class ProviderNotSupportedException : Exception
{
    public ProviderNotSupportedException(string message) : base(message)
    {
    }
}

/// <summary>
/// An on-boarding action cannot be answered by the service.
/// </summary>
public class OnboardingProviderNotSupportedException : Exception
{
    public OnboardingProviderNotSupportedException(string message) : base(message)
    {
    }
}
