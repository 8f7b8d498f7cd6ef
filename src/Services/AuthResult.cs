/*
 * Immutable result objects for login, password change and password reset, built only through
 * static factory methods because constructors and setters are private. Each factory fixes the
 * status or success flag and pairs it with either a fixed message or one the caller supplies, so
 * callers branch on Status or Succeeded and show Message.
 */
using System;
using IxreNor.Infrastructure.Auth;

namespace IxreNor.Services
{
    public sealed class LoginResult
    {
        public LoginStatus Status { get; private set; }
        public string? Message { get; private set; }
        public DateTime? LockoutEndAt { get; private set; }

        /// <summary>
        /// فقط عند Status == Success أو Status == MustChangePassword
        /// </summary>
        public AuthContext? Context { get; private set; }

        /// <summary>
        /// Private, so every instance comes from a factory and Status always matches the fields
        /// that factory sets.
        /// </summary>
        private LoginResult() { }

        /// <summary>
        /// Leaves Message null. Only this factory and MustChangePassword set Context.
        /// </summary>
        public static LoginResult Success(AuthContext ctx) => new()
        {
            Status = LoginStatus.Success,
            Context = ctx
        };

       public static LoginResult MustChangePassword(AuthContext ctx) => new()
        {
            Status = LoginStatus.MustChangePassword,
             Context = ctx,
            Message = "يجب تغيير كلمة المرور قبل المتابعة."
            };


        /// <summary>
        /// Stores the given time in LockoutEndAt without conversion, and no other factory sets that
        /// property.
        /// </summary>
        public static LoginResult LockedOut(DateTime untilUtc) => new()
        {
            Status = LoginStatus.LockedOut,
            LockoutEndAt = untilUtc,
            Message = "تم إقفال الحساب مؤقتًا بسبب محاولات فاشلة."
        };

        public static LoginResult Inactive() => new()
        {
            Status = LoginStatus.Inactive,
            Message = "الحساب غير مفعّل."
        };

        /// <summary>
        /// Maps to InvalidCredentials rather than Error, and the caller's text becomes Message.
        /// </summary>
        public static LoginResult Fail(string msg) => new()
        {
            Status = LoginStatus.InvalidCredentials,
            Message = msg
        };

        /// <summary>
        /// Error and Fail differ only in Status, so callers must tell them apart by Status.
        /// </summary>
        public static LoginResult Error(string msg) => new()
        {
            Status = LoginStatus.Error,
            Message = msg
        };
    }

    public sealed class ChangePasswordResult
    {
        public bool Succeeded { get; private set; }
        public string? Message { get; private set; }

        private ChangePasswordResult() { }

        public static ChangePasswordResult Ok() => new()
        {
            Succeeded = true,
            Message = "تم تغيير كلمة المرور بنجاح."
        };

        public static ChangePasswordResult Fail(string msg) => new()
        {
            Succeeded = false,
            Message = msg
        };
    }

    /// <summary>
    /// Same shape as ChangePasswordResult, but a separate type with its own success text.
    /// </summary>
    public sealed class ResetPasswordResult
    {
        public bool Succeeded { get; private set; }
        public string? Message { get; private set; }

        private ResetPasswordResult() { }

        public static ResetPasswordResult Ok() => new()
        {
            Succeeded = true,
            Message = "تم إعادة تعيين كلمة المرور بنجاح."
        };

        public static ResetPasswordResult Fail(string msg) => new()
        {
            Succeeded = false,
            Message = msg
        };
    }
}
