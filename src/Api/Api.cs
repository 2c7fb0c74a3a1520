/*
 * Request and response shapes for the registration API. Empty classes name a call that takes no
 * input. The others carry ids, options or settings, and the result classes hold what comes back.
 * RequestView wraps a stored RegistrationRecord from the storage namespace with two flags, and
 * RequestList groups such views into waiting and processed lists plus a count map.
 */
using Registration.Storage;

namespace Registration.Api;

/// <summary>
/// Has no members, so the type alone identifies the call.
/// </summary>
public sealed class GetRequests { }

public sealed class GetRequestsCsv { }

public sealed class ApproveRequests
{
    /// <summary>
    /// Initialized to an empty array rather than null, so reading Ids gives zero entries when none
    /// are set.
    /// </summary>
    public string[] Ids { get; set; } = [];
}

public sealed class RejectRequests
{
    public string[] Ids { get; set; } = [];
    public string? Reason { get; set; }
    /// <summary>
    /// Starts as true, so only an explicit false turns it off.
    /// </summary>
    public bool NotifyUser { get; set; } = true;
}

public sealed class DeleteRequest
{
    public string Id { get; set; } = string.Empty;
    public bool DeleteUser { get; set; }
}

public sealed class SetManaged
{
    public string Id { get; set; } = string.Empty;
    public bool Managed { get; set; }
}

public sealed class ResendConfirmation
{
    public string Id { get; set; } = string.Empty;
}

public sealed class ExportRequest
{
    public string Id { get; set; } = string.Empty;
}

public sealed class GetInvites { }

public sealed class CreateInvite
{
    public string? Note { get; set; }
    /// <summary>
    /// The initializers supply 1 and 14 when a caller leaves these properties unset.
    /// </summary>
    public int MaxUses { get; set; } = 1;
    public int ValidDays { get; set; } = 14;
}

public sealed class RevokeInvite
{
    public string Code { get; set; } = string.Empty;
}

public sealed class GetStats
{
    /// <summary>
    /// Starts at 30 when not set.
    /// </summary>
    public int Days { get; set; } = 30;
}

public sealed class GetLibraries { }

public sealed class TestEmail
{
    public string To { get; set; } = string.Empty;
}

public sealed class TestTelegram { }

public sealed class SetLoginNotice
{
    public string? Text { get; set; }
}

public sealed class GetLoginNotice { }

public sealed class GetLoginButton { }

public sealed class SetLoginButton
{
    public bool Enable { get; set; } = true;
}

public sealed class RestartServer
{
    public bool Force { get; set; }
}

public sealed class PurgeData
{
    public string Confirm { get; set; } = string.Empty;
}

public sealed class GetAccessUsers { }

public sealed class PrepareAccessInfo
{
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as the string "keep", while Password is nullable and may stay null.
    /// </summary>
    public string PasswordMode { get; set; } = "keep";
    public string? Password { get; set; }
}

public sealed class SendAccessEmail
{
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
}

public sealed class AccessUser
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Disabled { get; set; }
    public bool FromRegistration { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Language { get; set; }
}

public sealed class AccessInfo
{
    /// <summary>
    /// Ok starts true, so a new instance reads as success until something sets it to false.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string? Error { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string ServerName { get; set; } = string.Empty;
    public string? PublicUrl { get; set; }
    public bool Disabled { get; set; }
}

public sealed class GetAccessCode { }

public sealed class ReplaceAccessCode { }

public sealed class UnblockVisitor
{
    public string Id { get; set; } = string.Empty;
}

public sealed class TestTurnstile { }

public sealed class AccessCodeInfo
{
    public DateTimeOffset Created { get; set; }
    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<CodeUse> History { get; set; } = new();
    public List<AccessBlock> Blocks { get; set; } = new();
    public int WrongLastDay { get; set; }
    public string Code { get; set; } = string.Empty;
}

public sealed class RequestList
{
    public List<RequestView> Waiting { get; set; } = new();
    public List<RequestView> Processed { get; set; } = new();
    /// <summary>
    /// Maps a string key to an int and starts with no entries.
    /// </summary>
    public Dictionary<string, int> Counts { get; set; } = new();
}

public sealed class RequestView
{
    /// <summary>
    /// Initialized with a new record, so Record is never null on a fresh view.
    /// </summary>
    public RegistrationRecord Record { get; set; } = new();
    public bool UserExists { get; set; }
    public bool UserDisabled { get; set; }
}

public sealed class LibraryInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? CollectionType { get; set; }
}

public sealed class ActionResult
{
    /// <summary>
    /// Like AccessInfo, Ok starts true. Done starts at zero and Failed starts as an empty list, so
    /// a result with nothing counted or failed needs no extra setup.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string? Error { get; set; }
    public int Done { get; set; }
    public List<string> Failed { get; set; } = new();
    public int ActivePlayback { get; set; }
    public string? Text { get; set; }
}
