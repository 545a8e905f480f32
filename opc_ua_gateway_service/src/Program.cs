/*
 * Entry point that runs the gateway until Ctrl-C or until a file "shutdown" appears in a
 * "shutdown" folder under the working directory. The static constructor initializes utilities and
 * installs a handler that logs any unhandled exception and exits with code -100. Main resolves the
 * gateway from a lifetime scope, starts it and polls for shutdown every five seconds. It then
 * stops the gateway, and the using blocks dispose it and the scope.
 */
using Autofac;
using common;
using opc_ua_dotnet_std_sdk;
using Serilog;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;

namespace opc_ua_gateway
{
    [ExcludeFromCodeCoverage]
    internal static class Program
    {
        static Program()
        {
            Utilities.Initialize();
            // Installed in the static constructor so it is in place before Main runs.
            AppDomain.CurrentDomain.UnhandledException +=
                (sender, e) =>
                {
                    Log.Fatal($"Unhandled exception caught! ExceptionObject: {e.ExceptionObject}");
                    Environment.Exit(-100);
                };
        }
        private static void Main()
        {
            using (ILifetimeScope scope = InversionOfControl.Container.BeginLifetimeScope())
            {
                using (IUAGatewayServer uaGateway = scope.Resolve<IUAGatewayServer>())
                {
                    ManualResetEvent quitEvent = new ManualResetEvent(false);
                    try
                    {
                        Console.CancelKeyPress += (_, eArgs) =>
                        {
                            quitEvent.Set();
                            // Cancelling keeps Ctrl-C from ending the process, so the wait loop
                            // can exit and Stop still runs.
                            eArgs.Cancel = true;
                        };
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Exception thrown during quit event handling! Exception: " + exception.Message);
                        return;
                    }

                    if (uaGateway.Start())
                    {
                        Log.Information("UA Gateway running. Press Ctrl-C to exit...");
                    }
                    else
                    {
                        Log.Error("UA Gateway failed to start (see error log).");
                        // On a failed start Stop is skipped; the using blocks still dispose the
                        // gateway and the scope.
                        return;
                    }

                    while (!File.Exists(Path.Combine("shutdown", "shutdown")) && !quitEvent.WaitOne(TimeSpan.FromSeconds(5))) ;

                    // Reached only after the loop above ends; a shutdown file can take up to five
                    // seconds to be noticed.
                    uaGateway.Stop();
                }
            }
        }
    }
}
