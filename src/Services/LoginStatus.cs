/*
 * Names each outcome a login attempt can end in.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using IxreNor.Entities;

namespace IxreNor.Services;

/// <summary>
/// حالة محاولة تسجيل الدخول
/// </summary>
public enum LoginStatus
{
    /// <summary>
    /// Members carry no numbers, so Success is 0 and is also the default value.
    /// </summary>
    Success,
    MustChangePassword,
    LockedOut,
    Inactive,
    InvalidCredentials,
    Error
}
