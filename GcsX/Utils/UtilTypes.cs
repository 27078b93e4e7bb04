/*
 * Tracks an editable value's dirty state, settled by Commit or Rollback.
 */
namespace GcsX.Utils;

public interface ITrackableProperty
{
    bool IsDirty { get; }
    void Commit();
    void Rollback();
}
