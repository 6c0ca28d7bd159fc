// Stand-in of the Robobase host SDK: property constraints that a component declares.
namespace Norvilin.Robobase
{
    public enum ConstraintType
    {
        Property, Properties, PROPERTY, PropertyConstraint, PropertyExisted, ComponentProperty,
        BuildIn, Data, Enter, EntryValue, Essential, Fetch, Forbidden, Prohibited, Interval, Range,
        Mandatory, Must, MustHave, N, NotEmpty, Required, Runtime, Setting,
        ParameterizingProperty,
        /// <summary>A property set on each added input or output port.</summary>
        InputOutputParameterizingProperty
    }

    public class Constraint
    {
        public ConstraintType Type { get; set; }
        public string PropertyName { get; set; }
        public System.Type PropertyType { get; set; }
        public bool Required { get; set; }
        public string Description { get; set; }
        /// <summary>For port properties: whether every port must carry it.</summary>
        public bool AllPort { get; set; }

        public bool IsPortProperty => Type == ConstraintType.InputOutputParameterizingProperty;
    }
}
