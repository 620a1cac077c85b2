using System;
using System.Threading.Tasks;
using ElneTix.Core;

namespace ElneTix.Services;

/// <summary>
/// Handles all hardware initialization logic for the application.
/// Responsible for establishing EC connection and initializing hardware-related services.
/// </summary>
public class HardwareInitializationService : IService
{
    // EC interface
    private IEcInterface _ec;

    // Initialization state
    private bool _initialized = false;

    /// <summary>
    /// Gets the currently connected EC interface.
    /// </summary>
    public IEcInterface EcInterface => _ec;

    /// <summary>
    /// Gets whether hardware has been initialized.
    /// </summary>
    public bool IsInitialized => _initialized;

    // IService implementation

    /// <summary>
    /// Initializes the service (called by IService interface).
    /// </summary>
    public void Initialize()
    {
        // Don't auto-initialize - application will call InitializeAsync explicitly
    }

    /// <summary>
    /// Disposes of resources (called by IService interface).
    /// </summary>
    public void Dispose()
    {
        try
        {
            _ec?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to dispose EC interface");
        }
    }

    /// <summary>
    /// Initializes the EC connection and all hardware-related services.
    /// Repeated calls after the first return the stored result.
    /// </summary>
    /// <returns>True if initialization was successful and EC is connected, false otherwise.</returns>
    public async Task<bool> InitializeAsync()
    {
        // After the first call, initialization is never retried. A failed attempt keeps returning
        // false until a new service instance is created.
        if (_initialized)
        {
            return _ec != null;
        }

        try
        {
            // Connect to EC with fallback
            _ec = await ConnectEcWithFallbackAsync();
            // The flag is set before the null check, so a run where no interface connects also
            // counts as finished and is not retried.
            _initialized = true;

            if (_ec == null)
            {
                Logger.LogInfo("EC initialization completed but no interface available");
                return false;
            }

            Logger.LogInfo("EC initialized successfully: " + _ec.GetType().Name);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "EC initialization failed");
            // If this were not set, every later call after an exception would run the whole driver
            // probe again.
            _initialized = true; // Mark as initialized even on failure to prevent retry loops
            return false;
        }
    }

    /// <summary>
    /// Attempts to connect to EC using a fallback strategy.
    /// Tries interfaces in order: MSI WMI -> PawnIO -> EcIo.
    /// </summary>
    private async Task<IEcInterface> ConnectEcWithFallbackAsync()
    {
        // Candidate EC interfaces in order of preference
        Func<IEcInterface>[] candidates = new Func<IEcInterface>[]
        {
            () => new MsiWmiInterface(),
            () => new PawnIoEcInterface(),
            () => new EcIoInterface()
        };

        // Candidates are tried in order and the first success wins. Each failed instance is
        // disposed before the next one is created, so at most one interface is alive at a time.
        foreach (var factory in candidates)
        {
            IEcInterface ec = null;
            try
            {
                // Creating the interface lazily means a constructor that throws only skips that
                // candidate, since the catch below handles it.
                ec = factory();
                Logger.LogInfo($"Attempting EC connection: {ec.GetType().Name}");

                // Run connection in background to avoid blocking
                if (await Task.Run(() => ec.Connect()))
                {
                    Logger.LogInfo($"EC connected successfully: {ec.GetType().Name}");
                    return ec;
                }
                else
                {
                    Logger.LogInfo($"EC connection failed: {ec.GetType().Name}");
                    ec.Dispose();
                }
            }
            catch (Exception ex)
            {
                // In the log message, factory.Method.ReturnType is the lambda's declared return
                // type, IEcInterface, not the concrete class. Also, ec is still null if the
                // constructor threw.
                Logger.LogWarning(ex, $"EC interface {factory.Method.ReturnType.Name} threw exception");
                try
                {
                    ec?.Dispose();
                }
                catch
                {
                    // Ignore disposal errors
                }
            }
        }

        Logger.LogInfo("All EC connection attempts failed");
        return null;
    }

    /// <summary>
    /// Gets a summary of the current EC connection status.
    /// Useful for diagnostics and logging.
    /// </summary>
    public string GetConnectionStatus()
    {
        // The three states are: not yet attempted, attempted with no interface, and connected with
        // the name of the concrete interface type.
        if (!_initialized)
        {
            return "正在初始化...";
        }

        if (_ec == null)
        {
            return "无法连接到 EC 接口";
        }

        return $"已连接: {_ec.GetType().Name}";
    }
}
