/*
 * A Token subtype whose behaviour lives in two delegates: one computes a binary result and one may
 * invert it. Instances can therefore be configured by object initialiser, as ExtendedTokeniser
 * does, instead of by subclassing. The constructors point the delegates at the virtual methods,
 * and the copy constructor carries the delegates over so Clone keeps the behaviour.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class Operator : Token
    {
        public Func<Operand, Operand, Operand> EvaluateOperatorDelegate { get; set; }
        public Func<Operand, Operand> NegateResultDelegate { get; set; }

        /// <summary>
        /// Binding to the virtual methods means an override in a subclass is the one used. An
        /// object initialiser runs after the constructor and can replace either delegate.
        /// </summary>
        public Operator()
        {
            if (EvaluateOperatorDelegate == null)
                EvaluateOperatorDelegate = new Func<Operand, Operand, Operand>(EvaluateOperator);
            if (NegateResultDelegate == null)
                NegateResultDelegate = new Func<Operand, Operand>(NegateResult);
        }

        public Operator(string operatorString)
            : base(operatorString)
        {
            if (EvaluateOperatorDelegate == null)
                EvaluateOperatorDelegate = new Func<Operand, Operand, Operand>(EvaluateOperator);
            if (NegateResultDelegate == null)
                NegateResultDelegate = new Func<Operand, Operand>(NegateResult);
        }

        public Operator(Operator token)
            : base(token)
        {
            EvaluateOperatorDelegate = token.EvaluateOperatorDelegate;
            NegateResultDelegate = token.NegateResultDelegate;
        }

        public override object Clone()
        {
            return new Operator(this);
        }

        /// <summary>
        /// An operator with neither its own delegate nor an override therefore throws
        /// NotSupportedException when it is evaluated.
        /// </summary>
        public virtual Operand EvaluateOperator(Operand lhs, Operand rhs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the value unchanged by default, so negation has no effect unless a delegate or
        /// override supplies one.
        /// </summary>
        public virtual Operand NegateResult(Operand value)
        {
            return value;
        }
    }
}
