/*
 * Declares immutable positional records with value equality and no behavior, covering
 * verification, password reset, account deletion, sessions, devices, code redemption, plan dates
 * and errors.
 */
using System;
using Ixvivik.Core;

namespace Ixvivik.Sync;

public sealed record VerifyRequest(string Email, string Code, DeviceInfo Device);
public sealed record DeleteAccountRequest(string Password);
public sealed record ResetRequest(string Email, string Code, string Password, DeviceInfo Device);
public sealed record SessionResponse(string Token, AccountInfo Account);
public sealed record DeviceSession(
    string Id,
    string DeviceName,
    string Platform,
    DateTime CreatedAt,
    DateTime LastSeenAt,
    bool Current);
public sealed record AccountStatus(long Changes);
public sealed record RedeemRequest(string Code);
/// <summary>
/// PlanUntil is nullable, so a response can carry no date at all.
/// </summary>
public sealed record PlanResponse(DateTime? PlanUntil);
/// <summary>
/// Device defaults to null and Verify to false, so an error can be built from the Error text alone.
/// </summary>
public sealed record ErrorResponse(string Error, string? Device = null, bool Verify = false);
