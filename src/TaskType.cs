namespace BelbeRix {
    /**
     * Tasks, which map to BaseActivity vs BaseWeight vs BaseBloodPressure vs BaseGlucose.
     */
    public enum TaskType {
        /// <summary>
        /// Values follow declaration order from 0, so reordering members changes their numbers.
        /// </summary>
        Activity = 0,
        Weight,
        BloodPressure,
        Glucose,
        Sleep,
        Oxygen,
        Temperature,
        Nutrition
    }
}
