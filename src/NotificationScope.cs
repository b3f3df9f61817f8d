namespace BelbeRix {
    /**
     * Scope that updates to user preferences should apply to.
     */
    public enum NotificationScope {
        /**
         * All destinations or sources
         */
        ALL = 0,
        /**
         * Only sources
         */
        SOURCES,
        /**
         * Only destinations
         */
        DESTINATIONS
    }
}
