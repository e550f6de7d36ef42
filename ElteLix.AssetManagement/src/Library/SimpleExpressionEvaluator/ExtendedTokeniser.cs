/*
 * Extends the base math tokeniser with a null keyword and the word operators NOT, AND, OR, LIKE
 * and MATCHES. Each is registered as a template token with its precedence and evaluation delegates
 * set by object initialiser. NOT binds tightest. LIKE and MATCHES at 6 bind more tightly than AND
 * and OR at 4, so a LIKE b AND c groups as (a LIKE b) AND c.
 */
using System;
using ElteLix.AssetManagement.Library.ExtensionMethods;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class ExtendedTokeniser : BasicMathTokeniser
    {
        public ExtendedTokeniser()
        {
            RegisterToken(new Token("null") { ElementType = ElementType.Null });
            // Precedence 16 is what Token.IsMonadic treats as unary, and only the right operand is
            // read. A number tests for zero, so 0 gives true and 5 gives false; strings and null
            // throw.
            RegisterToken(new Operator("NOT") { ElementType = ElementType.Operator, Precedence = 16, Negate = true, EvaluateOperatorDelegate = (lhs, rhs) => {
                if (rhs.IsBoolean)
                    return new Operand(!rhs.BoolValue);
                else if (rhs.IsNumeric)
                    return new Operand(rhs.NumValue == 0);
                else
                    throw new InvalidOperationException("right-side: is an invalid type"); }
            });
            // AND and OR turn each side into a bool: booleans stay as they are, numbers are true
            // when non-zero, and anything else is false. The non-short-circuit & and | act on
            // values that are already evaluated. For example, 2 AND "x" gives false and 0 OR true
            // gives true.
            RegisterToken(new Operator("AND") { ElementType = ElementType.Operator, Precedence = 4, EvaluateOperatorDelegate = (lhs, rhs) => new Operand((lhs.IsBoolean ? lhs.BoolValue : (lhs.IsNumeric ? ((lhs.NumValue == 0) ? false : true) : false)) & (rhs.IsBoolean ? rhs.BoolValue : (rhs.IsNumeric ? ((rhs.NumValue == 0) ? false : true) : false)))});
            RegisterToken(new Operator("OR") { ElementType = ElementType.Operator, Precedence = 4, EvaluateOperatorDelegate = (lhs, rhs) => new Operand((lhs.IsBoolean ? lhs.BoolValue : (lhs.IsNumeric ? ((lhs.NumValue == 0) ? false : true) : false)) | (rhs.IsBoolean ? rhs.BoolValue : (rhs.IsNumeric ? ((rhs.NumValue == 0) ? false : true) : false)))});
            // LIKE and MATCHES compare only when both sides are strings and otherwise give false.
            // Their NegateResultDelegate inverts a boolean result and passes any other value
            // through unchanged.
            RegisterToken(new Operator("LIKE") { ElementType = ElementType.Operator, Precedence = 6, EvaluateOperatorDelegate = (lhs, rhs) => (lhs.IsString && rhs.IsString) ? new Operand(lhs.StrValue.Like(rhs.StrValue)) : new Operand(false), NegateResultDelegate = (value) => value.IsBoolean ? new Operand(!value.BoolValue) : value });
            RegisterToken(new Operator("MATCHES") { ElementType = ElementType.Operator, Precedence = 6, EvaluateOperatorDelegate = (lhs, rhs) => (lhs.IsString && rhs.IsString) ? new Operand(lhs.StrValue.Matches(rhs.StrValue)) : new Operand(false), NegateResultDelegate = (value) => value.IsBoolean ? new Operand(!value.BoolValue) : value });
        }
    }
}
