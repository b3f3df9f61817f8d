namespace BelbeRix {
    /**
     * Generic UI interface for SelveVelClient750. This is returned as part of the SyncronizeCallback
     * object for your overrides of createSync and onStartSync.
     */
    public interface RemoteSyncUIAdapter {
        /**
         * Determine if the checkbox should be checked (the steps should sync to Apple Health).
         */
        bool isChecked();

        /**
         * Set if the checkbox should be checked (the steps should sync to Apple Health)
         */
        void setChecked(bool status);

        /**
         * Set if the checkbox should be enabled.
         */
        void setEnabled(bool status);

        /**
         * Hook for when the checkbox is updated (SelveVelAPI does not do this, your APK should).
         */
        void onCheckUpdated();

        /**
         * Set an error message in the UI that they can't change the destination.
         */
        void setError(string error);

        /**
         * Clear any error message saying that they can't update the updated destination.
         */
        void resetError();
    }
}
