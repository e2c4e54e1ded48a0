/*
 * Holds a retention period in hours, settable, defaulting to 24.
 */
namespace Solretor.Api.Shared;

public sealed class IdempotencyOptions
{
    public int RetentionHours { get; set; } = 24;
}
