namespace BelbeRix {
    /**
     * Hook when the sources for your service change.
     */
    public delegate void SourcesChanged();
}
