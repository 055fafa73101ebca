/*
 * Hosts the agent as a Windows service or a console process: Main picks the mode, and RunAsync
 * builds the container, starts everything, waits for cancellation and then stops.
 * ConfigureServices registers as singletons the settings, a factory that makes fresh EF Core
 * contexts, a scale lookup, and the scale and API services. StartAsync must follow
 * ConfigureServices, and it runs migrations before the API and scale services start; StopAsync
 * stops those two in reverse order.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using AlreLix.Configuration;
using AlreLix.Ef;
using AlreLix.Models;
using AlreLix.Services;
using AlreLix.Services.Interfaces;

namespace EvvoDorService
{
    /// <summary>
    /// سرویس EvvoDorService: همان سرویس‌های بدون رابط کاربری App، مایگریشن دیتابیس، API محلی HTTP و دریافت فاکتور ترازوها
    /// </summary>
    public static class Program
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(Program));

        public static void Main()
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Program).Assembly));
            // Only a non-interactive process on Windows runs under the Service Control Manager;
            // elsewhere, or from a console, it runs until Ctrl+C.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                ServiceBase.Run(new WindowsService());
                return;
            }

            using var cts = new CancellationTokenSource();
            // Setting e.Cancel keeps the process alive so the token can stop the services before
            // exit.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
            RunAsync(cts.Token).GetAwaiter().GetResult();
        }

        public static ServiceProvider ConfigureServices(ISettingsService settingsService, string databaseDirectory)
        {
            var services = new ServiceCollection();
            services.AddSingleton(settingsService);
            services.AddDbContext<AgentDbContext>(options => AgentDatabaseConfiguration.Configure(options, databaseDirectory));
            // Each call makes a new context from the registered options, so the caller owns and
            // disposes it; singletons can use it without holding a scoped context.
            services.AddSingleton<Func<AgentDbContext>>(sp =>
            {
                var options = sp.GetRequiredService<DbContextOptions<AgentDbContext>>();
                return () => new AgentDbContext(options);
            });
            services.AddSingleton<Func<int, Task<ScaleEntity>>>(sp =>
            {
                var dbContextFactory = sp.GetRequiredService<Func<AgentDbContext>>();
                return async scaleId =>
                {
                    using var db = dbContextFactory();
                    // Uses a new context per lookup and reads without tracking; an unknown scaleId
                    // gives null.
                    return await db.Scales.AsNoTracking().FirstOrDefaultAsync(s => s.ScaleId == scaleId);
                };
            });
            services.AddSingleton<IScaleReceiptPersistenceService, ScaleReceiptPersistenceService>();
            services.AddSingleton<IScaleService, ScaleService>();
            services.AddSingleton<IApiService, ApiService>();
            return services.BuildServiceProvider();
        }

        public static async Task MigrateAsync(IServiceProvider services)
        {
            using (var db = services.GetRequiredService<Func<AgentDbContext>>()())
            {
                // Migrate applies pending migrations; otherwise EnsureCreated builds the schema
                // when the database is absent and does nothing if it exists.
                if ((await db.Database.GetPendingMigrationsAsync()).Any())
                {
                    await db.Database.MigrateAsync();
                }
                else
                {
                    await db.Database.EnsureCreatedAsync();
                }

                // These run after either path, so the extra table and columns exist however the
                // database was created.
                AgentDatabaseConfiguration.EnsureFaceSamplesTable(db);
                AgentDatabaseConfiguration.EnsureInvoiceScanTimeColumn(db);
                AgentDatabaseConfiguration.EnsureInvoiceSyncColumns(db);
            }
        }

        public static async Task StartAsync(IServiceProvider services, CancellationToken token)
        {
            await MigrateAsync(services);
            var settings = services.GetRequiredService<ISettingsService>().LoadSettings();
            await services.GetRequiredService<IApiService>().StartAsync(settings, token);
            services.GetRequiredService<IScaleService>().Start(settings, token);
            _log.Info($"EvvoDorService started; API on port {settings.ApiPort}.");
        }

        public static async Task StopAsync(IServiceProvider services)
        {
            services.GetRequiredService<IScaleService>().Stop();
            await services.GetRequiredService<IApiService>().StopAsync();
        }

        private static async Task RunAsync(CancellationToken token)
        {
            using var services = ConfigureServices(new SettingsService(), AppContext.BaseDirectory);
            await StartAsync(services, token);
            try
            {
                // Waits until the token is cancelled; the cancellation exception is expected and
                // swallowed so shutdown continues.
                await Task.Delay(Timeout.Infinite, token);
            }
            catch (OperationCanceledException)
            {
            }

            await StopAsync(services);
            _log.Info("EvvoDorService stopped.");
        }

        private sealed class WindowsService : ServiceBase
        {
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            private Task _run;

            protected override void OnStart(string[] args)
            {
                _run = RunAsync(_cts.Token);
                // Only a faulted run reaches this continuation; it is logged, and if no stop was
                // requested a non-zero ExitCode is set and the service stops itself.
                _run.ContinueWith(t =>
                {
                    _log.Error("EvvoDorService failed.", t.Exception);
                    if (!_cts.IsCancellationRequested)
                    {
                        ExitCode = 1;
                        Stop();
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
            }

            protected override void OnStop()
            {
                _cts.Cancel();
                // Waits up to 10 seconds for RunAsync to finish; the empty continuation keeps a
                // faulted run from throwing out of Wait.
                _run?.ContinueWith(_ => { }).Wait(TimeSpan.FromSeconds(10));
            }
        }
    }
}
