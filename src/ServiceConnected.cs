/*
 * One-method contract that reports connection state as a boolean.
 */
namespace BelbeRix {
    public interface ServiceConnected {
        bool IsConnected();
    }
}
