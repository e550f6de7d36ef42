/*
 * Evaluates expressions in two steps. The parser first turns the text into a list of elements with
 * the tokeniser. The list is then walked with an operand stack: values are pushed, operators pop
 * their operands and push the result, and conditional elements jump within the list. Variables are
 * read and written through a caller-supplied IVariableProperty, and the result is the single
 * operand left on the stack.
 */
using System;
using System.Collections.Generic;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
	/// <summary>
	/// A Mathematical Notation Evaluator
	/// </summary>
	public sealed class ExpressionEvaluator : IVariableProperty
	{
		#region constructor
		
		/// <summary>
		/// These are the defaults the instance overloads use; either can be replaced through the
		/// properties before evaluating.
		/// </summary>
		public ExpressionEvaluator()
		{
            Parser = new ExpressionParser();
            Tokeniser = new BasicMathTokeniser();
		}
		
		#endregion

		#region public properties

        public IParser Parser { get; set; }

        public ITokeniser Tokeniser { get; set; }

        #endregion

        #region public methods

        /// <summary>
        /// evaluate using defaults
        /// </summary>
		public object Evaluate(string expression)
		{
			// Passes itself as the variable source, so reading an identifier or using ":=" here
			// throws NotSupportedException.
			return Evaluate(expression, this);
        }

        /// <summary>
        /// evaluate using custom property variables
        /// </summary>
		public object Evaluate(string expression, IVariableProperty variableProperty)
		{
			return Evaluate(expression, variableProperty, Parser, Tokeniser);
		}

        /// <summary>
        /// evaluate using custom classess
        /// </summary>
        public static object Evaluate(string expression, IVariableProperty variableProperty, IParser parse, ITokeniser tokeniser)
        {
            return Evaluate(parse.Parse(expression, tokeniser), variableProperty);
        }

        /// <summary>
        /// evaluate using pre-tokenised elements
        /// </summary>
        public static object Evaluate(IList<Element> elements, IVariableProperty variableProperty)
        {
            //--- local function ---------------------------------------------
            Action<string, string> error = (t, v) => { throw new InvalidOperationException(
                    string.Format("[ExpressionEvaluator] (Evaluate) insufficient operands on stack for {0} : {1}", t, v)); };
            //--- local function ---------------------------------------------

			// evaluate
			Stack<Operand> stack = new Stack<Operand>();
			// Holds the operand produced by the current element; it is pushed at the end of each
			// pass unless the case continues.
			Operand result = null;

            for (int i = 0; i < elements.Count; i++)
            {
                Element element = elements[i];
				Operand rhs, lhs;
                
                switch (element.ElementType)
                {
                    case ElementType.Null:
                    case ElementType.Literal:
                    case ElementType.HexLiteral:
                    case ElementType.UCLiteral:
                    case ElementType.Constant:
						result = new Operand(element as Token);
						break;

					case ElementType.Identifier:
						// A qualified identifier is looked up by its joined name, so qualifier Pet
						// with value Count asks the getter for "Pet.Count".
						if (!string.IsNullOrEmpty(((Token)element).Qualifier))
						{
							result = variableProperty.Getter(string.Format("{0}.{1}", ((Token)element).Qualifier, ((Token)element).StrValue));
						}
						else
						{
							result = variableProperty.Getter(((Token)element).StrValue);
						}
						break;

					case ElementType.Operator:
						rhs = lhs = null;

						//  monadic negation operator
                        if (((Operator)element).IsMonadic && stack.Count >= 1)
						{
							lhs = new Operand(0d);
							rhs = stack.Pop();
						}
						else if (stack.Count >= 2)
						{
                            // The right operand was pushed last, so it is popped first: for the
                            // elements 7, 2, - the delegate gets lhs 7 and rhs 2 and returns 5.
                            rhs = stack.Pop();
                            lhs = stack.Pop();
						}

						if (lhs == null) { error("operator", element.StrValue); }
						else
						{
                            result = (((Operator)element).EvaluateOperatorDelegate(lhs, rhs));
							
							if (((Operator)element).Negate) // if have a negation operator, negate the result
							{
								result = ((Operator)element).NegateResultDelegate(result);
							}
						}
						break;

					case ElementType.CondTrue:
					case ElementType.CondFalse:
                        if (stack.Count < 1) { error("operator", element.StrValue); }

                        // A zero condition jumps to the false branch, and a non-zero one runs on
                        // into the true branch. Setting i to CondGoto - 1 lets the loop's i++ land
                        // on CondGoto; for example, CondGoto 6 makes element 6 next.
                        if (element.ElementType == ElementType.CondTrue)
                        {
                            rhs = stack.Pop();

                            // if rhs is not 0 then the result is the same.
                            // else go to the alternate callback value.
                            if (rhs.NumValue == 0)
                            {
                                i = ((ConditionalOperator)element).CondGoto - 1;
                            }
                        }
                        else // ConditionalOperator.Type.CondFalse
                        {
                            // go to the callback value.
                            i = ((ConditionalOperator)element).CondGoto - 1;
                        }
                        // Skips the push below. The CondFalse element, reached at the end of the
                        // true branch, jumps past the false branch in the same way.
                        continue;
                    
					case ElementType.Function:
                        Function function = (Function)element;
                        if (stack.Count >= function.ArgCount)
                        {
                            Operand[] args = new Operand[function.ArgCount];
                            for (int j = function.ArgCount - 1; j >= 0; j--)
                                args[j] = stack.Pop(); // reverse order

                            error("function", element.StrValue);
						}
                        else { error("function", element.StrValue); }
                        break;

					case ElementType.Assignment:
						// Needs two operands: lhs is the target, written only when it is a
						// Variable, and rhs is the value applied to it.
						if (stack.Count > 1)
						{
							rhs = stack.Pop();
							lhs = stack.Pop();

							result = ((AssignmentOperator)element).EvaluateDelegate(lhs, rhs, variableProperty);
						}
						else { error("assignment", element.StrValue); }
						break;
                }
                stack.Push(result);
            }

            // Leftover or missing operands mean the elements did not reduce to a single value.
            if (stack.Count != 1) { error("result", ""); }
            return stack.Pop().Value;
        }
		
		public bool IsTrue(string expression, IVariableProperty variableProperty)
		{
			return IsTrue(expression, variableProperty, Parser, Tokeniser);
		}

		public static bool IsTrue(string expression, IVariableProperty variableProperty, IParser parse, ITokeniser tokeniser)
		{
			return IsTrue(parse.Parse(expression, tokeniser), variableProperty);
		}

		/// <summary>
		/// Convert.ToBoolean maps a non-zero number to true and parses "True" or "False" strings;
		/// any other string or unconvertible value yields false instead of throwing.
		/// </summary>
		public static bool IsTrue(IList<Element> elements, IVariableProperty variableProperty)
		{
			object eval = Evaluate(elements, variableProperty);
			
			try
			{
				return Convert.ToBoolean(eval);
			}
			catch (FormatException) // expression wasn't a boolean operatoin
			{
			}
			catch (InvalidCastException) // expression can't be cast
			{
			}

			return false;
		}

        #endregion

        #region interface: IVariableProperty

        /// <summary>
        /// Both accessors throw, so this instance only works as a variable source for expressions
        /// that never read an identifier or use ":=".
        /// </summary>
        Func<string, Operand> IVariableProperty.Getter
        {
            get { throw new NotSupportedException(); }
        }

        Action<string, Operand> IVariableProperty.Setter
        {
            get { throw new NotSupportedException(); }
        }
		
		#endregion
	}
}
