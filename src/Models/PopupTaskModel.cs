/*
 * Holds one popup input value and copies its Id, Value and Caption into a new VisualCron
 * TaskPopupInputValueClass.
 */
using VisualCron;
namespace VisualCronWebClient.Models
{
    public class PopupTaskModel
    {
        public string Id { get; set; }

        public object Value { get; set; }

        public string Caption { get; set; }


        public TaskPopupInputValueClass GetTaskPopupInputValueClass()
        {
            return new TaskPopupInputValueClass
            {
                Caption = Caption,
                Id = Id,
                Value = Value

            };
        }

    }
}
