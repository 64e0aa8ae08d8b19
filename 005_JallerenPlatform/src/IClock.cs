/*
 * Supplies elapsed milliseconds and a blocking sleep behind one interface.
 */
namespace Jalleren.Platform;

public interface IClock
{
    long Milliseconds { get; }
    void Sleep(int milliseconds);
}
