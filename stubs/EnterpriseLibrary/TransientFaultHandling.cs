// Replacement for Enterprise Library's transient fault handling, which NuGet does not serve here: only the
// members that 005 and 006 call, written from those calls. Retry strategies come from appSettings.
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling;
using Microsoft.Practices.TransientFaultHandling;

namespace Microsoft.Practices.TransientFaultHandling
{
    public interface ITransientErrorDetectionStrategy
    {
        bool IsTransient(Exception ex);
    }

    public class RetryingEventArgs : EventArgs
    {
        public RetryingEventArgs(int currentRetryCount, TimeSpan delay, Exception lastException)
        {
            CurrentRetryCount = currentRetryCount;
            Delay = delay;
            LastException = lastException;
        }

        public int CurrentRetryCount { get; private set; }
        public TimeSpan Delay { get; private set; }
        public Exception LastException { get; private set; }
    }

    /// <summary>
    /// Retries up to retryCount times; the first wait is initialInterval, and each further wait is longer by increment.
    /// </summary>
    public class Incremental
    {
        readonly TimeSpan _initialInterval, _increment;

        public Incremental(int retryCount, TimeSpan initialInterval, TimeSpan increment)
        {
            RetryCount = retryCount;
            _initialInterval = initialInterval;
            _increment = increment;
        }

        public int RetryCount { get; private set; }

        public TimeSpan Delay(int retry)
        {
            return _initialInterval + TimeSpan.FromTicks(_increment.Ticks * (retry - 1));
        }
    }

    public class RetryPolicy
    {
        readonly ITransientErrorDetectionStrategy _detection;
        readonly Incremental _strategy;

        public RetryPolicy(ITransientErrorDetectionStrategy errorDetectionStrategy, Incremental retryStrategy)
        {
            _detection = errorDetectionStrategy;
            _strategy = retryStrategy;
        }

        /// <summary>Raised before each wait, when a transient fault is to be retried.</summary>
        public event EventHandler<RetryingEventArgs> Retrying;

        public void ExecuteAction(Action action)
        {
            ExecuteAction(() => { action(); return true; });
        }

        public TResult ExecuteAction<TResult>(Func<TResult> func)
        {
            for (int retry = 1; ; retry++)
            {
                try
                {
                    return func();
                }
                catch (Exception ex) when (retry <= _strategy.RetryCount && _detection.IsTransient(ex))
                {
                    TimeSpan delay = _strategy.Delay(retry);
                    Retrying?.Invoke(this, new RetryingEventArgs(retry, delay, ex));
                    Thread.Sleep(delay);
                }
            }
        }
    }

    public class RetryPolicy<T> : RetryPolicy where T : ITransientErrorDetectionStrategy, new()
    {
        public RetryPolicy(Incremental retryStrategy) : base(new T(), retryStrategy)
        {
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    public class EnterpriseLibraryContainer
    {
        public static EnterpriseLibraryContainer Current { get; } = new EnterpriseLibraryContainer();

        public T GetInstance<T>() where T : new()
        {
            return new T();
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling
{
    /// <summary>
    /// Named strategies from appSettings: key "RetryStrategy:NAME", value "retryCount, initialInterval, increment"
    /// (Incremental); key "DefaultSqlCommandRetryStrategy" names the one for commands.
    /// </summary>
    public class RetryManager
    {
        public RetryPolicy<T> GetRetryPolicy<T>(string retryStrategyName) where T : ITransientErrorDetectionStrategy, new()
        {
            string value = ConfigurationManager.AppSettings["RetryStrategy:" + retryStrategyName];
            if (value == null)
                throw new ConfigurationErrorsException("No retry strategy named '" + retryStrategyName + "' in appSettings.");
            string[] v = value.Split(',');
            return new RetryPolicy<T>(new Incremental(int.Parse(v[0]), TimeSpan.Parse(v[1]), TimeSpan.Parse(v[2])));
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.WindowsAzure.TransientFaultHandling.SqlAzure
{
    /// <summary>
    /// Transient: a SqlException with one of the error numbers the project retries (transport error, service
    /// error, service busy).
    /// </summary>
    public class SqlAzureTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public bool IsTransient(Exception ex)
        {
            return ex is SqlException sql && new[] { 10053, 40197, 40501 }.Contains(sql.Number);
        }
    }

    public static class SqlConnectionExtensions
    {
        public static void OpenWithRetry(this SqlConnection connection, RetryPolicy retryPolicy)
        {
            retryPolicy.ExecuteAction(() => connection.Open());
        }
    }

    public static class SqlCommandExtensions
    {
        /// <summary>Runs the reader under the configured default strategy for commands.</summary>
        public static SqlDataReader ExecuteReaderWithRetry(this SqlCommand command)
        {
            RetryPolicy policy = EnterpriseLibraryContainer.Current.GetInstance<RetryManager>()
                .GetRetryPolicy<SqlAzureTransientErrorDetectionStrategy>(ConfigurationManager.AppSettings["DefaultSqlCommandRetryStrategy"]);
            return policy.ExecuteAction(() => command.ExecuteReader());
        }
    }

    public class ReliableSqlConnection : IDisposable
    {
        readonly RetryPolicy _retryPolicy;

        public ReliableSqlConnection(string connectionString, RetryPolicy retryPolicy)
        {
            Current = new SqlConnection(connectionString);
            _retryPolicy = retryPolicy;
        }

        public SqlConnection Current { get; private set; }

        public void Open()
        {
            Current.OpenWithRetry(_retryPolicy);
        }

        /// <summary>Runs the command on this connection under the given policy; T is IDataReader.</summary>
        public T ExecuteCommand<T>(IDbCommand command, RetryPolicy retryPolicy)
        {
            command.Connection = Current;
            return retryPolicy.ExecuteAction(() => (T)command.ExecuteReader());
        }

        public void Dispose()
        {
            Current.Dispose();
        }
    }
}
