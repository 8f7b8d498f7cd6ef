/*
 * Sets the interceptor's ambient ScopeTag for the current async flow and restores the previous tag
 * on Dispose, so nested scopes unwind in order when used with using.
 */
using System;

namespace IxreNor.Infrastructure.Diagnostics
{
    public sealed class SqlTimingScope : IDisposable
    {
        private readonly string? _previous;

        private SqlTimingScope(string tag)
        {
            _previous = SqlTimingInterceptor.ScopeTag.Value;
            SqlTimingInterceptor.ScopeTag.Value = tag;
        }

        public static SqlTimingScope Begin(string tag) => new(tag);

        public void Dispose()
        {
            SqlTimingInterceptor.ScopeTag.Value = _previous;
        }
    }
}
