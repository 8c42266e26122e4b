/*
 * Row records for proof reports, one per clip and one per display.
 */
namespace LedPlayer.Web.Services;
public record ProofClipRow(string Media, int Plays, long Reps, double ScreenSec, double ExposureSec);
public record ProofDisplayRow(int DisplayId, string Display, int Plays, double ScreenSec);
