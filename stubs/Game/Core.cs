// Stand-in for the game's core library: its logger, multi-listener events and pooled collections.
using System;
using System.Collections.Generic;

namespace Core.Logging
{
    public interface IExceptionLog { void LogException(Exception exception); }

    public interface ILogger
    {
        IExceptionLog Exception { get; }
        void Info(string message);
        void Warning(string message);
    }

    /// <summary>The game's log: each line to standard output, as the game's own console writes it.</summary>
    public sealed class GameLogger(string channel) : ILogger, IExceptionLog
    {
        public IExceptionLog Exception => this;
        public void Info(string message) => Console.Out.WriteLine($"[game:{channel}] {message}");
        public void Warning(string message) => Console.Out.WriteLine($"[game:{channel}] warning: {message}");
        public void LogException(Exception exception) => Console.Out.WriteLine($"[game:{channel}] exception: {exception}");
    }
}

namespace Core.Events
{
    public sealed class MultiRegisterEvent
    {
        private readonly List<Action> _handlers = new();
        public void Register(Action handler) => _handlers.Add(handler);
        public void Invoke() { foreach (var handler in _handlers.ToArray()) handler(); }
    }
}

namespace Core.Collections.Scoped
{
    /// <summary>A set taken for one scope; Dispose empties it.</summary>
    public sealed class ScopedHashSet<T> : HashSet<T>, IDisposable
    {
        public void Dispose() => Clear();
    }

    public static class ScopedHashSet
    {
        public static ScopedHashSet<T> Get<T>() => new();
    }
}

namespace Core.Collections.Disposables
{
    public sealed class DisposableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDisposable
    {
        public void Dispose()
        {
            foreach (var value in Values) (value as IDisposable)?.Dispose();
            Clear();
        }
    }
}
