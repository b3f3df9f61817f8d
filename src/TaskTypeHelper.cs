using System;

namespace BelbeRix {
    /// <summary>
    /// Converts task types to and from the names the service uses, which are the enum's names.
    /// </summary>
    public static class TaskTypeHelper {
        public static TaskType convert(string type) {
            return (TaskType) Enum.Parse(typeof(TaskType), type);
        }

        public static string convert(TaskType type) {
            return type.ToString();
        }
    }
}
