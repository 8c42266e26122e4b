/*
 * Pairs a success flag with a value or an ApiError.
 */
namespace LedPlayer.Shared;

public record ApiResult<T>(bool Ok, T? Value, ApiError Error = ApiError.None)
{
    public static ApiResult<T> Success(T value) => new(true, value);
    /// <summary>
    /// Value is left at default.
    /// </summary>
    public static ApiResult<T> Fail(ApiError e) => new(false, default, e);
}
