/*
 * Holds the name, user id and session id returned by a login; ToString prints all three.
 */
namespace TelbeZo.Core;

public readonly struct LoginResult
{
    public readonly string Username, UserId, SessionId;

    public LoginResult(string username, string userid, string sid)
    {
        Username = username;
        UserId = userid;
        SessionId = sid;
    }

    public override string ToString()
        => $"Username: {Username}, Uid:{UserId}, Sid:{SessionId}";
}
