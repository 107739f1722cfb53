// Stand-in for RecordKit's logger helpers: tags each message with the role of the component that
// logs it (e.g. "preview" or "recorder"), so shared camera code can be told apart in one log.
using Microsoft.Extensions.Logging;

namespace RecordKit.Internal;

public static class LoggerRoleExtensions
{
    public static ILogger WithRole(this ILogger logger, string role) => new RoleLogger(logger, role);

    private sealed class RoleLogger : ILogger
    {
        private readonly ILogger _inner;
        private readonly string _role;

        public RoleLogger(ILogger inner, string role)
        {
            _inner = inner;
            _role = role;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) =>
            _inner.Log(logLevel, eventId, state, exception, (s, e) => $"[{_role}] {formatter(s, e)}");
    }
}
