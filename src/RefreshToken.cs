namespace BelbeRix {
    /// <summary>
    /// Gets a new token for one that the server no longer accepts.
    /// </summary>
    public interface RefreshToken {
        ClientToken refresh(ClientToken token);
    }
}
