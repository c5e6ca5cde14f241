/*
 * Builds a condition row from either a whole condition set or a single condition. Both
 * constructors copy Id and Description. Only the single-condition constructor sets
 * ConditionTypeIcon, to the enum name of its ConditionType.
 */
using System;
using VisualCron;
using VisualCronAPI;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class ConditionsModel
    {
        public ConditionsModel(ConditionSetClass._ConditionSetClass conditions)
        {
            if (conditions == null)
            {
                throw new ArgumentNullException("conditions");
            }

            Id = conditions.Id;
            Description = conditions.Description;
        }

        public ConditionsModel(ConditionClass condition)
        {
            if (condition == null)
            {
                throw new ArgumentNullException("condition");
            }

            Id = condition.Id;
            Description = condition.Description;
            ConditionTypeIcon = condition.ConditionType.ToString();
        }

        public string Id { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Stays null for rows built from a condition set.
        /// </summary>
        public string ConditionTypeIcon { get; private set; }
    }
}
