using System;

namespace ElneTix.Services;

/// <summary>
/// A service with an explicit start step; disposing it releases what Initialize set up.
/// </summary>
public interface IService : IDisposable
{
    void Initialize();
}
