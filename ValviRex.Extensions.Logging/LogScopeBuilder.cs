/*
 * Gathers logging scope parts and opens them all together when Begin is called: the scope name,
 * state and message scopes, one scope of keyed properties, and timers. Each scope that Begin opens
 * is pushed onto a stack. Dispose pops that stack, so scopes close in reverse order and the timers
 * stop before the scopes around them close. Property keys get a "__" prefix and share one
 * dictionary, so a repeated key keeps the last value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ValviRex.Extensions.Logging
{
	internal sealed class LogScopeBuilder : ILogScopeBuilder
	{
		private const string ObjectKeyPrefix = "__";

		private IStopwatch _stopwatch;

		private readonly string _name;

		/// <summary>
		/// Read when Begin runs, not when WithTime is called; if it is null, each timer creates its
		/// own DefaultStopwatch.
		/// </summary>
		internal IStopwatch Stopwatch
		{
			get
			{
				return this._stopwatch;
			}
			set
			{
				this._stopwatch = value;
			}
		}

		public string ScopeName
		{
			get
			{
				return this._name;
			}
		}

		public ILogger Logger { get; }

		/// <summary>
		/// Deferred scope factories that run in insertion order during Begin.
		/// </summary>
		private readonly List<Func<ILogger, IDisposable>> _stateList = new List<Func<ILogger, IDisposable>>();

		private readonly List<Func<ILogger, IDisposable>> _stopwatchList = new List<Func<ILogger, IDisposable>>();

		private readonly Dictionary<string, object> _objectDictionary = new Dictionary<string, object>();

		/// <summary>
		/// Holds every disposable Begin opened, so that Dispose can close them newest first.
		/// </summary>
		private readonly Stack<IDisposable> _disposableStack = new Stack<IDisposable>();

		public LogScopeBuilder(string name, ILogger logger)
		{
			this._name = name;
			this.Logger = logger ?? throw new ArgumentNullException("X_4EETX_PE(SLLNO{\u0003Z\a\\\u0006Ul\n\bY\nT\0Q\r^\u0016OOCC\a");
		}

		public IDisposable Begin()
		{
			// A null name opens no name scope, but the other parts are still opened.
			if (this.ScopeName != null)
			{
				IDisposable scopeDisposable = this.Logger.BeginScope(this.ScopeName);
				this._disposableStack.Push(scopeDisposable);
			}

			List<Func<ILogger, IDisposable>>.Enumerator enumerator = this._stateList.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					IDisposable stateDisposable = enumerator.Current(this.Logger);
					this._disposableStack.Push(stateDisposable);
				}
			}
			finally
			{
				enumerator.Dispose();
			}

			if (this._objectDictionary.Any())
			{
				// All properties go into one scope, sorted by key, so their order does not depend
				// on the order they were added.
				IDisposable objectDisposable = this.Logger.BeginScope(this._objectDictionary.OrderBy(pair => pair.Key));
				this._disposableStack.Push(objectDisposable);
			}

			// Timers start last, so their elapsed time covers the caller's work and not the
			// opening of the other scopes.
			enumerator = this._stopwatchList.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					IDisposable stopwatchDisposable = enumerator.Current(this.Logger);
					this._disposableStack.Push(stopwatchDisposable);
				}
			}
			finally
			{
				enumerator.Dispose();
			}

			// The builder is its own disposable, so a using block on this result closes every
			// scope opened here.
			return this;
		}

		internal static string GetObjectKey(string name)
		{
			// For example, "id" becomes "__id", and a null name becomes just "__".
			return string.Concat(ObjectKeyPrefix, name);
		}

		public ILogScopeBuilder WithObject(string? key, object? value)
		{
			string name = GetObjectKey(key);
			// Stores the serialized JSON text rather than the object itself.
			this._objectDictionary[name] = SerializeObject(value);
			return this;
		}

		private static string SerializeObject(object? value)
		{
			try
			{
				// If serialization throws, the catch builds the text from the type name, a
				// fallback string and the exception's type and message instead.
				return JsonSerializer.Serialize(value);
			}
			catch (Exception exception)
			{
				return string.Concat(ObjectKeyPrefix, (value != null ? value.GetType().FullName : null) ?? ObjectKeyPrefix, "", FallbackConversion(value), "", exception.GetType().FullName, "", exception.Message, "");
			}
		}

		private static string FallbackConversion(object? value)
		{
			if (value == null)
			{
				return "";
			}

			try
			{
				// ToString may return null, in which case the type's full name is used, or its
				// short name if there is no full name.
				return value.ToString() ?? value.GetType().FullName ?? value.GetType().Name;
			}
			catch (Exception exception)
			{
				return string.Concat("", exception.GetType().FullName, "", exception.Message, "");
			}
		}

		public ILogScopeBuilder WithProperty(params (string key, object value)[] properties)
		{
			foreach ((string key, object value) tuple in properties)
			{
				string name = GetObjectKey(tuple.key);
				// Values are stored as they are, without serialization, and replace any earlier
				// entry under the same prefixed key.
				this._objectDictionary[name] = tuple.value;
			}

			return this;
		}

		public ILogScopeBuilder WithProperty(IDictionary<string, object> properties)
		{
			using (IEnumerator<KeyValuePair<string, object>> enumerator = properties.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					KeyValuePair<string, object> current = enumerator.Current;
					string name = GetObjectKey(current.Key);
					this._objectDictionary[name] = current.Value;
				}
			}
			return this;
		}

		public ILogScopeBuilder WithScopeMessage(string? messageFormat, params object?[] args)
		{
			// The format and arguments are captured now and passed to BeginScope only when Begin
			// runs.
			this._stateList.Add(logger => logger.BeginScope(messageFormat, args));
			return this;
		}

		public ILogScopeBuilder WithState<TState>(TState state)
		{
			this._stateList.Add(logger => logger.BeginScope(state));
			return this;
		}

		public ILogScopeBuilder WithTime(Predicate<long>? condition = null, LogLevel logLevel = LogLevel.Information)
		{
			// ScopeName and Stopwatch are read from the builder when Begin invokes this factory.
			this._stopwatchList.Add(logger => new TimedLogScope(this.ScopeName, condition, logger, logLevel, this.Stopwatch).Start());
			return this;
		}

		public void Dispose()
		{
			// This empties the stack, so a second Dispose does nothing, and null entries are
			// skipped.
			while (this._disposableStack.Count > 0)
			{
				IDisposable disposable = this._disposableStack.Pop();
				if (disposable == null)
				{
					continue;
				}

				disposable.Dispose();
			}
		}
	}
}
