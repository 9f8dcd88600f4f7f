/*
 * Owns the business logic built by the factory. StartBusinessLogic waits for it to be ready, logs
 * process and environment details, turns on shim logging and launches its StartAsync on the thread
 * pool. The running task is kept so that WaitForBusinessLogicThread can block on it, while
 * ShutdownBusinessLogic and Dispose stop it from outside.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Version;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        private readonly BusinessLogic _businessLogic;
        private readonly Os _osInformation;
        private Task _businessLogicTask;
        /// <summary>
        /// Static fields keep each delegate referenced for the life of the process, so the callback
        /// handed to the shim outlives SetShimLogging.
        /// </summary>
        private static readonly SslWrapper.LogCallback ShimLogCallback = LogFunction;
        private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = LogFunction;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
        {
            _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
            _osInformation = logicFactory.OsInformation;
        }
        
        public virtual void Dispose()
        {
            if (_businessLogic == null)
            {
                return;
            }
            _businessLogic.Shutdown();
            _businessLogic.Dispose();
        }
        
        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");

            _businessLogic?.Shutdown();
        }

        protected async Task StartBusinessLogic()
        {
            await _businessLogic.WaitForReady();

            Log.Info("Process starting.");
            Log.Info("Running as user '" + Environment.UserName + "'.");
            Log.Info("Client Version: " + ApplicationVersion.Current()?.Version);
            Log.Info("OS Information: " + _osInformation.Name + " " + _osInformation.Version);
            Log.Info($"Runtime Version: {Environment.Version}");
            Log.Info("Hostname: " + Environment.MachineName);
            Log.Info("DNS Hostname: " + Dns.GetHostName());
            
            SetShimLogging();

            Log.Info("Using: " + SslWrapper.shim_get_ssl_version());

            // Not awaited: StartBusinessLogic returns as soon as StartAsync is queued, and the
            // task is stored for WaitForBusinessLogicThread.
            _businessLogicTask = Task.Run(() => _businessLogic.StartAsync());
            Log.Debug("BusinessLogic Thread ended");
        }

        private static void SetShimLogging()
        {
            // Shim callbacks are installed only when the log level is Info or finer, even though
            // their text is written at Debug.
            if (Log.Level > LogLevel.Info)
            {
                return;
            }

            SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
            Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
        }
        
        private static void LogFunction(string text)
        {
            Log.Debug("SHIM: '" + text + "'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            if (_businessLogicTask == null)
            {
                return;
            }
            // Blocks the calling thread until StartAsync finishes and rethrows its exception
            // unwrapped rather than as an AggregateException.
            _businessLogicTask.GetAwaiter().GetResult();
            Log.Debug("Logic thread ended");
        }
    }
}
