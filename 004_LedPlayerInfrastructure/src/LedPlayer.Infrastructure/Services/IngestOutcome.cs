/*
 * Three ingest results; the members take the default values 0, 1 and 2 in the order listed.
 */
namespace LedPlayer.Infrastructure.Services;

public enum IngestOutcome
{
    Created,
    DuplicateUnchanged,
    DuplicateRenormalized,
}
