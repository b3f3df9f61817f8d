namespace BelbeRix {
    /**
     * Hook when the destinations for your service change.
     */
    public delegate void DestinationChanged();
}
