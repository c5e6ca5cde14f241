/*
 * Flattens a user variable into strings. ObjectType is the enum name, and the value comes from
 * Variables.GetVariableValue converted with ToString.
 */
using VisualCron;
using VisualCronAPI;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class VariablesModel
    {
        public VariablesModel(UserVariableClass c)
        {
            Name = c.Name;
            Description = c.Description;
            ObjectType = c.ObjectType.ToString();
            ValueObject = Variables.GetVariableValue(c).ToString();
        }

        public string Name { get; private set; }

        public string Description { get; private set; }

        public string ObjectType { get; private set; }

        public string ValueObject { get; private set; }
    }
}
