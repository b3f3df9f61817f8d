namespace BelbeRix {
    /**
     * Callback handler when the token has changed. If the callback isn't null, you must return if you
     * saved the token.
     *
     * If the callback is null, the client will automatically re-write the token back to file.
    */
    public delegate bool TokenChanged(ClientToken token);
}
