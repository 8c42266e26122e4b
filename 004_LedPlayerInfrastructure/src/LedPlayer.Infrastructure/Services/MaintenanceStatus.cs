/*
 * Three maintenance states; the members take the default values 0, 1 and 2 in the order listed.
 */
namespace LedPlayer.Infrastructure.Services;

public enum MaintenanceStatus
{
    Covered,
    Grace,
    Lapsed,
}
