using System.Collections.Generic;
using GcsX.Models;

namespace GcsX.Services;

/// <summary>No-op port-info provider — empty means every port keeps its literal name.</summary>
public class NullPortInfoProvider : IPortInfoProvider
{
    /// <summary>
    /// One shared empty instance; callers get the same read-only view each call.
    /// </summary>
    static readonly Dictionary<string, PortDescriptor> Empty = new();
    public IReadOnlyDictionary<string, PortDescriptor> GetPortInfo(bool fresh = false) => Empty;
}
