/*
 * Defines the assignment token. Each new instance is an assignment element with assignment
 * precedence and right association, and carries an evaluation delegate that callers may replace.
 * Copies made by Clone keep the same delegate.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    /// <summary>
    /// Assignment Operator class
    /// </summary>
    public partial class AssignmentOperator : Token
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AssignmentOperator()
        {
            this.ElementType = ElementType.Assignment;
            this.Precedence = (int)SimpleExpressionEvaluator.Precedence.Assignment;
            this.Association = Association.Right;
            // The default Evaluate method is attached only when no delegate is set yet, so a
            // delegate already present at this point is kept.
            if (EvaluateDelegate == null)
                EvaluateDelegate = Evaluate;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="operatorString"></param>
        public AssignmentOperator(string operatorString)
            : base(operatorString)
        {
            this.ElementType = ElementType.Assignment;
            this.Precedence = (int)SimpleExpressionEvaluator.Precedence.Assignment;
            this.Association = Association.Right;
            if (EvaluateDelegate == null)
                EvaluateDelegate = Evaluate;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="token"></param>
        public AssignmentOperator(AssignmentOperator token)
            : base(token)
        {
            // Copies the delegate instead of reattaching Evaluate, so a clone keeps whatever
            // delegate the source held, including one assigned after construction.
            this.EvaluateDelegate = token.EvaluateDelegate;
        }

        /// <summary>
        /// Clones an AssignmentOperator
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            return new AssignmentOperator(this);
        }

        /// <summary>
        /// Evaluate delegate
        /// </summary>
        public Func<Operand, Operand, IVariableProperty, Operand>
            EvaluateDelegate { get; set; }
    }
}
