/*
 * Converts the tokeniser's element list into reverse Polish order using an operator stack, and
 * also tracks function calls and two-part conditionals. Operands go straight to the output list.
 * Operators, groups, functions, assignments and true-branch markers wait on a stack that RpnCtrl
 * shares with Parse and drains by precedence. Each conditional marker is written to the output
 * with its own index in OpIndex, then later patched through ConditionalOperator.CondGoto with the
 * output position to jump to. Per-call state is saved on a second stack at each function or group
 * start and restored at its end.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class ExpressionParser : IParser
    {
        /// <summary>
        /// Holds the same operator stack and output list as Parse. condEnd is the stack depth just
        /// below the first pending CondTrue, or -1 when none is pending; a false-branch drain stops
        /// there.
        /// </summary>
        private class RpnCtrl
        {
            private Stack<Element> opcStack;
            private List<Element> rpnExpr;
            private int condEnd;

            internal RpnCtrl(Stack<Element> stkOp, List<Element> rpnExpr)
            {
                opcStack = stkOp;
                this.rpnExpr = rpnExpr;
                condEnd = -1;
            }

            /// <summary>
            /// Only the first CondTrue since the last reset records its depth. The token was
            /// already pushed, so the depth is Count - 1: pushing onto an empty stack gives condEnd
            /// 0.
            /// </summary>
            internal void SetCondEnd()
            {
                if (condEnd >= 0)
                {
                    return;
                }
                condEnd = opcStack.Count - 1;
            }

            /// <summary>
            /// Moves to output every stacked operator that binds at least as tightly as the
            /// incoming token, then pushes the incoming one. Group starts, functions and
            /// assignments act as barriers. A CondTrue does not pop another CondTrue, so nested
            /// conditionals stack. A right-associative token of equal precedence leaves the stacked
            /// one in place. For example, left-associative a - b - c gives a b - c -, while a
            /// right-associative operator gives a b c op op. The cast to Token requires every
            /// stacked element to be a Token.
            /// </summary>
            internal void AddStack(Token token)
            {
                while (opcStack.Count != 0)
                {
                    ElementType elementType = opcStack.Peek().ElementType;
                    int precedence = ((Token)opcStack.Peek()).Precedence;
                    if (token.Precedence <= precedence && elementType != ElementType.GroupStart && elementType != ElementType.Function && elementType != ElementType.Assignment && (elementType != ElementType.CondTrue || token.ElementType != ElementType.CondTrue) && (token.Association != Association.Right || token.Precedence != precedence))
                    {
                        rpnExpr.Add(opcStack.Pop());
                    }
                    else
                    {
                        break;
                    }
                }
                opcStack.Push(token);
            }

            /// <summary>
            /// With groupEnd true, drains operators up to the nearest GroupStart or Function and
            /// leaves that barrier for the caller to pop. With groupEnd false, it also stops at a
            /// CondTrue or CondFalse, or once the depth falls to condEnd. If a barrier sits exactly
            /// at condEnd, condEnd resets to -1 so a later conditional can record a fresh depth.
            /// </summary>
            internal void PopStack(bool groupEnd)
            {
                while (opcStack.Count > 0)
                {
                    ElementType elementType = opcStack.Peek().ElementType;
                    if (!groupEnd)
                    {
                        if (opcStack.Count == condEnd || (elementType == ElementType.CondTrue || elementType == ElementType.CondFalse))
                        {
                            break;
                        }
                    }
                    if (elementType != ElementType.GroupStart && elementType != ElementType.Function)
                    {
                        rpnExpr.Add(opcStack.Pop());
                        continue;
                    }
                    if (opcStack.Count != condEnd)
                    {
                        break;
                    }
                    condEnd = -1;
                    return;
                }
            }
        }

        /// <summary>
        /// Saved state of the innermost call. elemCnt counts operands in the current argument.
        /// condCnt is how many false-branch markers were pending when the call or group opened.
        /// func is the Function element to emit with its ArgCount.
        /// </summary>
        private struct CurrFunc
        {
            internal int elemCnt;
            internal int condCnt;
            internal Function func;
        }

        public List<Element> Parse(string expression, ITokeniser tokeniser)
        {
            Stack<Element> stackFuncs = new Stack<Element>();
            Stack<Element> condition = new Stack<Element>();
            Stack<ExpressionParser.CurrFunc> currfunctions = new Stack<ExpressionParser.CurrFunc>();
            ExpressionParser.CurrFunc currFunc = default(ExpressionParser.CurrFunc);
            List<Element> rpnExpr = new List<Element>();
            ExpressionParser.RpnCtrl rpnCtrl = new ExpressionParser.RpnCtrl(stackFuncs, rpnExpr);
            // No function is open at the top level, so operands there are not counted.
            currFunc.elemCnt = currFunc.condCnt = 0;
            currFunc.func = null;
            List<Element> tokens = tokeniser.Tokenise(expression);
            for (int index = 0; index < tokens.Count; ++index)
            {
                Token token = (Token)tokens[index];
                switch (token.ElementType)
                {
                    // Operands go straight to output. Inside a call they also count toward the
                    // current argument, which lets an empty argument be detected.
                    case ElementType.Null:
                    case ElementType.Literal:
                    case ElementType.HexLiteral:
                    case ElementType.UCLiteral:
                    case ElementType.Constant:
                        rpnExpr.Add(token);
                        if (currFunc.func != null)
                        {
                            ++currFunc.elemCnt;
                            break;
                        }
                        break;

                    case ElementType.Identifier:
                        rpnExpr.Add(token);
                        if (currFunc.func != null)
                        {
                            ++currFunc.elemCnt;
                            break;
                        }
                        break;

                    // A nested call counts as one element of the enclosing argument. The outer
                    // state is saved with the number of pending conditionals, and a fresh counter
                    // and Function start. The function token waits on the stack as a barrier until
                    // its GroupEnd.
                    case ElementType.Function:
                        if (currFunc.func != null)
                        {
                            ++currFunc.elemCnt;
                        }
                        currFunc.condCnt = condition.Count;
                        currfunctions.Push(currFunc);
                        currFunc.elemCnt = 0;
                        currFunc.func = new Function(token);
                        stackFuncs.Push(token);
                        break;

                    // Each separator adds one to ArgCount, and GroupEnd counts the last argument.
                    // An argument with no operands gets a Null placeholder Token: f(,x) emits
                    // Null, x, f with ArgCount 2. After draining to the function barrier, every
                    // pending false-branch marker is patched to jump to the current end of output.
                    case ElementType.Argument:
                        if (currFunc.func == null)
                        {
                            throw new ApplicationException("No matching Function token for Argument token");
                        }
                        ++currFunc.func.ArgCount;
                        if (currFunc.elemCnt == 0)
                        {
                            rpnExpr.Add(new Token());
                        }
                        currFunc.elemCnt = 0;
                        rpnCtrl.PopStack(true);
                        if (stackFuncs.Peek().ElementType != ElementType.Function)
                        {
                            throw new ApplicationException("No matching function for argument");
                        }
                        while (condition.Count > 0)
                        {
                            token = (Token)condition.Pop();
                            ((ConditionalOperator)rpnExpr[token.OpIndex]).CondGoto = rpnExpr.Count;
                        }
                        break;

                    // An assignment waits on the stack, where AddStack treats it as a barrier. It
                    // reaches the output only in the final drain.
                    case ElementType.Assignment:
                        stackFuncs.Push(token);
                        break;

                    // AddStack first flushes the tighter operators that form the condition. The
                    // CondTrue then goes on the stack and into the output, and its output index is
                    // saved so the matching CondFalse can patch its jump.
                    case ElementType.CondTrue:
                        rpnCtrl.AddStack(token);
                        rpnCtrl.SetCondEnd();
                        token.OpIndex = rpnExpr.Count;
                        rpnExpr.Add(token);
                        break;

                    // Drains the true branch down to the conditional boundary, emits itself and
                    // queues for patching when the false branch ends. The CondTrue it pops then
                    // jumps to the slot after it. For c ? a : b the output is c0 ?1 a2 :3 b4; ?1
                    // jumps to 4, and :3 is later patched to 5. Both markers must be
                    // ConditionalOperator instances, or the cast fails.
                    case ElementType.CondFalse:
                        rpnCtrl.PopStack(false);
                        token.OpIndex = rpnExpr.Count;
                        rpnExpr.Add(token);
                        condition.Push(token);
                        ElementType openingConditionType = ElementType.Null;
                        if (stackFuncs.Count > 0)
                        {
                            token = (Token)stackFuncs.Pop();
                            openingConditionType = token.ElementType;
                        }
                        if (openingConditionType != ElementType.CondTrue)
                        {
                            throw new ApplicationException("True condition missing from conditional expression");
                        }
                        ((ConditionalOperator)rpnExpr[token.OpIndex]).CondGoto = rpnExpr.Count;
                        break;

                    // A group saves the call state just like a function, so GroupEnd can restore
                    // it in the same way.
                    case ElementType.GroupStart:
                        stackFuncs.Push(token);
                        currFunc.condCnt = condition.Count;
                        currfunctions.Push(currFunc);
                        break;

                    // The popped barrier decides what happens. A plain group simply closes. A
                    // function emits its Function element. Anything else throws, with a specific
                    // message for an open CondTrue. Conditionals opened inside then jump to the
                    // Function element's own index for a call, or to the next output slot
                    // otherwise.
                    case ElementType.GroupEnd:
                        rpnCtrl.PopStack(true);
                        ElementType openingGroupType = ElementType.Null;
                        if (stackFuncs.Count > 0)
                        {
                            token = (Token)stackFuncs.Pop();
                            openingGroupType = token.ElementType;
                        }
                        if (openingGroupType != ElementType.GroupStart)
                        {
                            if (openingGroupType == ElementType.Function)
                            {
                                // For example, f() leaves ArgCount at 0, f(x) gives 1 and f(x, y)
                                // gives 2.
                                if (currFunc.elemCnt > 0)
                                {
                                    ++currFunc.func.ArgCount;
                                }
                                rpnExpr.Add(currFunc.func);
                            }
                            else
                            {
                                if (openingGroupType == ElementType.CondTrue)
                                {
                                    throw new ApplicationException("False condition missing from conditional expression");
                                }
                                throw new ApplicationException("Unmatched perentheses: " + expression);
                            }
                        }
                        currFunc = currfunctions.Pop();
                        while (condition.Count > currFunc.condCnt)
                        {
                            token = (Token)condition.Pop();
                            if (openingGroupType == ElementType.Function)
                            {
                                ((ConditionalOperator)rpnExpr[token.OpIndex]).CondGoto = rpnExpr.Count - 1;
                            }
                            else
                            {
                                ((ConditionalOperator)rpnExpr[token.OpIndex]).CondGoto = rpnExpr.Count;
                            }
                        }
                        break;

                    case ElementType.Operator:
                        rpnCtrl.AddStack(token);
                        break;

                    default:
                        throw new ApplicationException("Unknown Token type: " + token.ToString());
                }
            }
            // At end of input, drains the remaining operators, points every remaining false branch
            // at the end of output and emits whatever is still stacked. A leftover "(" or CondTrue
            // means the input was unbalanced.
            rpnCtrl.PopStack(false);
            while (condition.Count > 0)
            {
                Token token = (Token)condition.Pop();
                ((ConditionalOperator)rpnExpr[token.OpIndex]).CondGoto = rpnExpr.Count;
            }
            while (stackFuncs.Count != 0)
            {
                Token token = (Token)stackFuncs.Pop();
                // An opening parenthesis is recognised here by its text rather than its element
                // type.
                if (token.StrValue == "(")
                {
                    throw new ApplicationException("Unmatched perentheses: " + expression);
                }
                if (token.ElementType == ElementType.CondTrue)
                {
                    throw new ApplicationException("False condidtion missing from condition expression");
                }
                rpnExpr.Add(token);
            }
            return rpnExpr;
        }
    }
}
