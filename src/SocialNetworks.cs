namespace BelbeRix {
    /**
     * Returns the status of social networks within the service.
     */
    public enum SocialNetworks {
        /**
         * Twitter
         */
        Twitter = 0,

        /**
         * Facebook
         */
        Facebook
    }
}
