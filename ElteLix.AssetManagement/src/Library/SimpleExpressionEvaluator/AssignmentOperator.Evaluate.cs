using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public partial class AssignmentOperator
    {
        /// <summary>
        /// Default handler: plain assignment. The right side is stored in the variable on the left
        /// (when the left side is a variable) and is the result of the expression.
        /// </summary>
        private static Operand Evaluate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
        {
            if (variableProperty.Setter == null)
                throw new InvalidOperationException("Variable setter can not be null");

            if (lhs is Variable)
            {
                variableProperty.Setter(((Variable)lhs).FieldName, rhs);
            }
            return rhs;
        }
    }
}
