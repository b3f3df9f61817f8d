namespace BelbeRix {
    /**
     * Granularity values for steps.
     */
    public enum Granularity {
        /**
         * Steps are in day long granularity.
         */
        DAY,
        /**
         * Steps are in week long granularity.
         */
        WEEK,
        /**
         * Steps are in month long granularity.
         */
        MONTH
    }
}
