/*
 * An Operand tagged with a field name, so a named value follows the same string, number, bool and
 * token conversion rules as any Operand. The base constructor runs first, so a string value is
 * already normalised, for example "42" to 42.0, before the name is assigned.
 */
namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class Variable : Operand
    {
        private string fieldName;

        public Variable(string fieldName, string value) : base(value)
        {
            FieldName = fieldName;
        }

        public Variable(string fieldName, double value) : base(value)
        {
            FieldName = fieldName;
        }

        public Variable(string fieldName, bool value) : base(value)
        {
            FieldName = fieldName;
        }

        public Variable(string fieldName, Token token) : base(token)
        {
            FieldName = fieldName;
        }

        public string FieldName
        {
            get
            {
                return fieldName;
            }

            set
            {
                fieldName = value;
            }
        }
    }
}
