/*
 * Describes a task notification by its task's name, with the task type's enum name as the icon
 * key.
 */
using VisualCron;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class NotificationsModel
    {
        public NotificationsModel(TaskNotificationClass c)
        {
            TaskTypeIcon = c.Task.TaskType.ToString();
            Description = c.Task.Name;            
        }

        public string TaskTypeIcon { get; private set; }

        public string Description { get; private set; }
    }
}
