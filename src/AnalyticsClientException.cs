namespace Cyrodor.Analytics.Blazor;

/// <summary>
/// Thrown when the analytics service fails a frontend request.
/// </summary>
public sealed class AnalyticsClientException(string message) : Exception(message)
{
}
