/*
 * Outcomes of account registration and of login; Ok is the first and default value of each enum.
 */
namespace LedPlayer.Infrastructure.Services;

public enum RegisterResult
{
    Ok,
    InvalidEmail,
    MissingOrgName,
    WeakPassword,
    EmailTaken,
    EmailNotSent,
}

public enum LoginResult
{
    Ok,
    NotFound,
    BadPassword,
    NotConfirmed,
}
