/*
 * Returns PortDescriptor entries keyed by string; the fresh flag defaults to false.
 */
using GcsX.Models;

namespace GcsX.Services;

public interface IPortInfoProvider
{
    IReadOnlyDictionary<string, PortDescriptor> GetPortInfo(bool fresh = false);
}
