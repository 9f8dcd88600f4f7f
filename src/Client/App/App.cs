/*
 * Hosts the client process on top of ApplicationContext: RunUntilExit waits for the business
 * logic, starts it, then creates a service listener and blocks until the business logic task ends.
 * The listener's OnShutdown event is wired to ShutdownBusinessLogic, so a shutdown arriving
 * through the listener stops the business logic. RestartServiceListenerIfNeededAsync recreates the
 * listener when it is missing or stops answering pings, and Dispose tears down the listener before
 * the business logic.
 */
using System;
using System.Threading.Tasks;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private const bool _isDebug = false;
        public const bool DefaultQuitOnConnectionLost = true;
        
        private IServiceListener _serviceListener;
        
        public App(LogicFactory logicFactory, IServiceListenerFactory serviceListenerFactory) 
            : base(logicFactory, waitForReady: true)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }
        
        /// <summary>
        /// Call this once at startup; every call adds another handler, so repeated calls log each
        /// unhandled exception more than once.
        /// </summary>
        public static void RegisterAppExceptionHandler()
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (_, args) =>
                {
                    var exception = (Exception) args.ExceptionObject;
                    Log.Fatal(LogExtensions.CreateCallerLog(nameof(App), $"Unhandled exception '{exception}"));
                };
        }
        
        /// <summary>
        /// Simple way to mark function as release implementation with fallback
        /// </summary>
        /// <param name="func">Function to be evaluated in release</param>
        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            return func();
        }

        /// <summary>
        /// Unsubscribing before disposing means the old listener can no longer trigger
        /// ShutdownBusinessLogic; the base class then shuts down and disposes the business logic.
        /// </summary>
        public override void Dispose()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
                _serviceListener = null;
            }
            base.Dispose();
        }

        public async Task RestartServiceListenerIfNeededAsync()
        {
            if (_serviceListener == null)
            {
                RestartServiceListener();
                return;
            }
            await CheckServiceListenerAsync();
        }

        /// <summary>
        /// Makes up to three pings, each passing 1000 to PingAsync, with a one-second pause after
        /// the first and second failures but none after the third; any success returns without
        /// touching the listener.
        /// </summary>
        private async Task CheckServiceListenerAsync()
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var pingSuccess = await _serviceListener.PingAsync(1000);
                if (pingSuccess)
                {
                    return;
                }

                if (attempt < 2)
                {
                    await Task.Delay(1000);
                }
            }
            Log.Warn("Failed to ping UI - restarting service listener");
            RestartServiceListener();
        }
        
        /// <summary>
        /// An existing listener is unsubscribed and disposed before its replacement is created, so
        /// at most one listener is subscribed to OnShutdown at a time.
        /// </summary>
        public void RestartServiceListener()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
            }
                
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.OnShutdown += ShutdownBusinessLogic;

            _serviceListener.Start();
        }
        
        /// <summary>
        /// Main blocking run step.
        /// </summary>
        public async Task RunUntilExit()
        {
            await StartBusinessLogic();
            RestartServiceListener();
            WaitForBusinessLogicThread();
        }
    }
}
