// Stand-in for the host ORM's (Neo) DynamicQualifier: builds a qualifier string with parameters. A group's
// members are joined by the group's conjunctor; a group joins what precedes it with the conjunctor of the
// group that holds it (AND at the top).
using System.Collections.Generic;
using System.Linq;

namespace Neo.Core.Qualifiers
{
    public class DynamicQualifier
    {
        public enum ComparisonType
        {
            Equal, NotEqual, NotEquals, Not_Equal, Not, IsNot, IsNotNull,
            Greater, GreaterThan, Greater_Than, GreaterEqual, GreaterThanEquals, GreaterThanEqualsTo, GreaterThanOrEqual, GreaterThanOrEqualTo, GreaterThanOrEquals,
            Lower, LessThan, LesserThan, LessEqual, LessThanEquals, LessThanEqualsTo, LessThanOrEqual, LessThanOrEqualTo, LessThanOrEquals, LesserThanOrEqual
        }

        public enum ConjunctorType { And, Or, AND = And, OR = Or }

        private class Group
        {
            public ConjunctorType Conjunctor;
            public readonly List<object> Members = new List<object>();
        }

        private readonly Group root = new Group { Conjunctor = ConjunctorType.And };
        private readonly Stack<Group> open = new Stack<Group>();
        private readonly List<object> parameters = new List<object>();

        public DynamicQualifier() { open.Push(root); }

        public object[] Parameters => parameters.ToArray();

        public string QualifierFormat => Text(root) ?? "true";

        public Qualifier Qualifer => Qualifier.Format(QualifierFormat, Parameters);

        public void BeginGroupCondition(ConjunctorType conjunctor)
        {
            var group = new Group { Conjunctor = conjunctor };
            open.Peek().Members.Add(group);
            open.Push(group);
        }

        public void EndGroupCondition()
        {
            if (open.Count > 1) open.Pop();
        }

        public void AppendCondition(string path, object value) => AppendCondition(path, ComparisonType.Equal, value);

        public void AppendCondition(string path, ComparisonType comparison, object value) => open.Peek().Members.Add(Condition(path, comparison, value));

        /// <summary>(condition OR path is null)</summary>
        public void AppendConditionOrNull(string path, ComparisonType comparison, object value) =>
            open.Peek().Members.Add("(" + Condition(path, comparison, value) + " OR " + path + " = null)");

        public void AppendInCondition(string path, IEnumerable<object> values) => AppendMultipleOrCondition(path, ComparisonType.Equal, values?.ToArray());

        public void AppendInCondition(string path, IEnumerable<System.Guid> values) => AppendInCondition(path, values?.Cast<object>());

        public void AppendMultipleOrCondition(string path, ComparisonType comparison, System.Array values)
        {
            if (values == null) return;
            var conditions = values.Cast<object>().Select(v => Condition(path, comparison, v)).ToList();
            open.Peek().Members.Add(conditions.Count == 0 ? "false" : "(" + string.Join(" OR ", conditions) + ")");
        }

        private string Condition(string path, ComparisonType comparison, object value)
        {
            parameters.Add(value);
            return path + " " + Operator(comparison, value) + " {" + (parameters.Count - 1) + "}";
        }

        private static string Operator(ComparisonType comparison, object value)
        {
            switch (comparison)
            {
                case ComparisonType.Equal: return "=";
                case ComparisonType.NotEqual: case ComparisonType.NotEquals: case ComparisonType.Not_Equal: case ComparisonType.Not: case ComparisonType.IsNot: case ComparisonType.IsNotNull: return "!=";
                case ComparisonType.Greater: case ComparisonType.GreaterThan: case ComparisonType.Greater_Than: return ">";
                case ComparisonType.Lower: case ComparisonType.LessThan: case ComparisonType.LesserThan: return "<";
                case ComparisonType.GreaterEqual: case ComparisonType.GreaterThanEquals: case ComparisonType.GreaterThanEqualsTo: case ComparisonType.GreaterThanOrEqual:
                case ComparisonType.GreaterThanOrEqualTo: case ComparisonType.GreaterThanOrEquals: return ">=";
                default: return "<=";
            }
        }

        private static string Text(object member)
        {
            if (member is string s) return s;
            var group = (Group)member;
            var parts = group.Members.Select(Text).Where(t => t != null).ToList();
            if (parts.Count == 0) return null;
            return "(" + string.Join(group.Conjunctor == ConjunctorType.Or ? " OR " : " AND ", parts) + ")";
        }
    }
}
