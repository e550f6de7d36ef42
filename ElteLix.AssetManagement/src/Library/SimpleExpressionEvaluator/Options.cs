/*
 * Declares the pieces of an expression evaluator: element kinds and operator association, a
 * tokeniser that turns a string into elements, a parser, and getter and setter delegates for
 * variables keyed by name.
 */
using System;
using System.Collections.Generic;
using ElteLix.AssetManagement.Library.SimpleExpressionEvaluator;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public enum Association { NA, Left, Right }
    public enum ElementType
    {
        Null, Literal, HexLiteral, UCLiteral, Identifier, Constant, Function, Argument, GroupStart, GroupEnd, Operator, CondTrue, CondFalse, Assignment
    }

    public interface IParser
    {
        /// <summary>
        /// The tokeniser is passed to each call, so one parser can be used with different
        /// tokenisers.
        /// </summary>
        List<Element> Parse(string expression, ITokeniser tokeniser);
    }
    public interface ITokeniser
    {
        List<Element> Tokenise(string expression);
    }
    public interface IVariableProperty
    {
        Func<string, Operand> Getter { get; }
        Action<string, Operand> Setter { get; }
    }
}
