using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
	/// <summary>
	/// Registers every operator this engine understands, with precedence and evaluation behaviour;
	/// a higher Precedence binds tighter, so "!" (16) beats "*" (8), which beats "+" (7), which
	/// beats comparisons (6), bitwise (5), logical (4), "?" (3) and ":" (2).
	/// </summary>
	public class BasicMathTokeniser : BaseTokeniser
	{
		#region constructor

		/// <summary>
		/// Each symbol is registered once here; registering a symbol a second time would depend on
		/// how the base tokeniser treats duplicates.
		/// </summary>
		public BasicMathTokeniser()
		{
			// Argument seperator
			RegisterToken(new Token(",") { ElementType = ElementType.Argument, Precedence = 0 });

            // Group start
            RegisterToken(new Token("(") { ElementType = ElementType.GroupStart, Precedence = 0 });

            // Group end
            RegisterToken(new Token(")") { ElementType = ElementType.GroupEnd, Precedence = 0 });

            // ( unary operators ) --------------------------------------------------------------------------------
            // Register: logical not (!)
            var tokenNot = new Operator("!") { 
							ElementType = ElementType.Operator, 
							Precedence = 16, 
							Negate = true,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle bool
								if (rhs.IsBoolean)
								{
									return new Operand(!rhs.BoolValue);
								}

								// handle number
								if (rhs.IsNumeric)
								{
									// A number counts as true when it is non-zero, so !0 gives
									// true, while !1 and !2 both give false.
									return new Operand(!(rhs.NumValue != 0));
								}

								// handle null
								if (rhs.IsNull)
								{
									// A null operand counts as false, so negating it yields true.
									return new Operand(true);
								}

								// unhandled type combination
								throw new InvalidOperationException("right-side: is an invalid type");
							}
            };
            // Negate is set, so the evaluator also passes this result through NegateResultDelegate
            // after this delegate returns.
            RegisterToken(tokenNot);

			// register: arithmetic tokens (*, /, %, +, -)
			RegisterArithmeticTokens();

			// register: comparison tokens (==, !=, <, <=, >, >=)
			RegisterComparisonTokens();

			// register: logical tokens (&&, ||)
			RegisterLogicalTokens();

			// register: bitwise tokens (&, |, ^)
			RegisterBitwiseTokens();

			// register: conditional tokens (?,)
			RegisterConditionalTokens();
            
			// register: assignment tokens
			RegisterAssignmentTokens();
		}

		#endregion

        #region register tokens
 
        /// <summary>
        /// All arithmetic operators reject NaN on either side with an exception instead of letting
        /// it spread; only "+" accepts non-numeric operands.
        /// </summary>
        private void RegisterArithmeticTokens()
		{
			// plus (+)
			var tokenPlus = new Operator("+") { 
							ElementType = ElementType.Operator, 
							Precedence = 7,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									// The NaN checks run only in the numeric branch; infinity
									// still passes through.
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(lhs.NumValue + rhs.NumValue);
								}
									
								// nulls
								else if (lhs.IsNull && rhs.IsNull)
								{
									// Two nulls add to null rather than to an empty string.
									return new Operand();
								}

								// concat string
								return new Operand(lhs.StrValue + rhs.StrValue);
							}
            };
            RegisterToken(tokenPlus);

			// minus (-)
			var tokenMinus = new Operator("-") { 
							ElementType = ElementType.Operator, 
							Precedence = 7,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(lhs.NumValue - rhs.NumValue);
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenMinus);
            
			// multiply (*)
			var tokenMultiply = new Operator("*") {
							ElementType = ElementType.Operator, 
							Precedence = 8,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(lhs.NumValue * rhs.NumValue);
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenMultiply);
            
			// divide (/)
			var tokenDivide = new Operator("/") { 
							ElementType = ElementType.Operator, 
							Precedence = 8,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									// Dividing by zero is not checked, so 1 / 0 gives positive
									// infinity and 0 / 0 gives NaN, per double arithmetic.
									return new Operand(lhs.NumValue / rhs.NumValue);
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenDivide);
            
			// modulo (%)
			var tokenModulo = new Operator("%") { 
							ElementType = ElementType.Operator, 
							Precedence = 8,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									// The remainder keeps the sign of the left side and drops any
									// fraction: 7.5 % 2 is 1.5, which truncates to 1, and -7 % 3
									// is -1.
									return new Operand(Math.Truncate(lhs.NumValue % rhs.NumValue));
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenModulo);
            
        }

        /// <summary>
        /// Comparisons never throw on a type mismatch; a number against a string yields false for
        /// every operator, including "!=".
        /// </summary>
        private void RegisterComparisonTokens()
		{
			// equal (==)
			var tokenEqual = new Operator("==") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// nulls
								if (lhs.IsNull && rhs.IsNull)
								{
									return new Operand(true);
								}

								// handle numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									// CompareTo treats NaN as equal to NaN, so here NaN == NaN is
									// true, unlike with the plain double operator.
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) == 0);
								}
									
								// handle strings
								if (lhs.IsString && rhs.IsString)
								{
									// String comparisons go through CompareTo, which is
									// culture-sensitive, not an ordinal comparison.
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) == 0);
								}

								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenEqual);
            
			// not equal (!=)
			var tokenNotEqual = new Operator("!=") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle null
								if (!lhs.IsNull && rhs.IsNull)
								{
									// With exactly one side null the values differ; two nulls fall
									// through to the final false, so null != null is false.
									return new Operand(true);
								}
								if (lhs.IsNull && !rhs.IsNull)
								{
									return new Operand(true);
								}

								// handle number
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) != 0);
								}
									
								// handle string
								if (lhs.IsString && rhs.IsString)
								{
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) != 0);
								}
								
								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenNotEqual);

			// less than (<)
			var tokenLessThan = new Operator("<") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) < 0);
								}

								// handle strings
								if (lhs.IsString && rhs.IsString)
								{
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) < 0);
								}

								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenLessThan);

			// less than or equal (<=)
			var tokenLessThanOrEqual = new Operator("<=") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) <= 0);
								}

								// handle strings
								if (lhs.IsString && rhs.IsString)
								{
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) <= 0);
								}

								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenLessThanOrEqual);

			// greater than (>)
			var tokenGreaterThan = new Operator(">") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) > 0);
								}

								// handle strings
								if (lhs.IsString && rhs.IsString)
								{
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) > 0);
								}

								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenGreaterThan);
            
			// greater than or equal (>=)
			var tokenGreaterThanOrEqual = new Operator(">=") { 
							ElementType = ElementType.Operator,
							Precedence = 6,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// handle numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									return new Operand(lhs.NumValue.CompareTo(rhs.NumValue) >= 0);
								}

								// handle strings
								if (lhs.IsString && rhs.IsString)
								{
									return new Operand(lhs.StrValue.CompareTo(rhs.StrValue) >= 0);
								}

								// unhandled type combination
								return new Operand(false);
							}
            };
            RegisterToken(tokenGreaterThanOrEqual);
        }

        /// <summary>
        /// Non-boolean operands are coerced: a number is true when non-zero, and anything else,
        /// including strings and null, is false. Both sides are already evaluated, so there is no
        /// short-circuit.
        /// </summary>
        private void RegisterLogicalTokens()
		{
			// logical AND
			var tokenLogicalAnd = new Operator("&&") {
							ElementType = ElementType.Operator,
							Precedence = 4,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// convert lhs to boolean
								bool lhsValue;
								if (!lhs.IsBoolean)
								{
									if (!lhs.IsNumeric)
										lhsValue = false;
									else
										lhsValue = ((lhs.NumValue != 0) ? true : false);
								}
								else
									lhsValue = lhs.BoolValue;
									
								// convert rhs to boolean
								bool rhsValue;
								if (!rhs.IsBoolean)
								{
									if (!rhs.IsNumeric)
										rhsValue = false;
									else
										rhsValue = ((rhs.NumValue != 0) ? true : false);
								}
								else
									rhsValue = rhs.BoolValue;

								// handle bool
								return new Operand(lhsValue && rhsValue);
							}
            };
            RegisterToken(tokenLogicalAnd);

			// logical OR
			var tokenLogicalOr = new Operator("||") {
							ElementType = ElementType.Operator,
							Precedence = 4,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// convert lhs to boolean
								bool lhsValue;
								if (!lhs.IsBoolean)
								{
									if (!lhs.IsNumeric)
										lhsValue = false;
									else
										lhsValue = ((lhs.NumValue != 0) ? true : false);
								}
								else
									lhsValue = lhs.BoolValue;
									
								// convert rhs to boolean
								bool rhsValue;
								if (!rhs.IsBoolean)
								{
									if (!rhs.IsNumeric)
										rhsValue = false;
									else
										rhsValue = ((rhs.NumValue != 0) ? true : false);
								}
								else
									rhsValue = rhs.BoolValue;

								// handle bool
								return new Operand(lhsValue || rhsValue);
							}
            };
            RegisterToken(tokenLogicalOr);
        }

        /// <summary>
        /// Both sides are rounded to Int64 before the bit operation; Convert.ToInt64 rounds half to
        /// even, so 2.5 &amp; 3 becomes 2 &amp; 3 = 2, and values outside the Int64 range throw
        /// OverflowException.
        /// </summary>
        private void RegisterBitwiseTokens()
		{
			// bitwise And
			var tokenBitwiseAnd = new Operator("&") {
							ElementType = ElementType.Operator,
							Precedence = 5,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(Convert.ToDouble((Convert.ToInt64(lhs.NumValue) & Convert.ToInt64(rhs.NumValue))));
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenBitwiseAnd);

			// bitwise Or
			var tokenBitwiseOr = new Operator("|") {
							ElementType = ElementType.Operator,
							Precedence = 5,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(Convert.ToDouble((Convert.ToInt64(lhs.NumValue) | Convert.ToInt64(rhs.NumValue))));
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenBitwiseOr);

			// bitwise exclusive or / XOR
			var tokenBitwiseExclusiveOr = new Operator("^") {
							ElementType = ElementType.Operator,
							Precedence = 5,
							EvaluateOperatorDelegate = delegate(Operand lhs, Operand rhs)
							{
								// valid numbers
								if (lhs.IsNumeric && rhs.IsNumeric)
								{
									if (Double.IsNaN(lhs.NumValue))
										throw new InvalidOperationException("left-side: is not a number");
									if (Double.IsNaN(rhs.NumValue))
										throw new InvalidOperationException("right-side: is not a number");
									return new Operand(Convert.ToDouble((Convert.ToInt64(lhs.NumValue) ^ Convert.ToInt64(rhs.NumValue))));
								}

								// unhandled type combination
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
            };
            RegisterToken(tokenBitwiseExclusiveOr);
        }

        /// <summary>
        /// These two tokens only mark the branches; CondGoto, set outside this file, tells the
        /// evaluator where to jump. "?" is right-associative so nested conditionals group from the
        /// right.
        /// </summary>
        private void RegisterConditionalTokens()
		{
			// conditional true "?"
			RegisterToken(new ConditionalOperator("?") { 
							ElementType = ElementType.CondTrue, 
							Precedence = 3, 
							Association = Association.Right } );

			// conditional false ":"
			RegisterToken(new ConditionalOperator(":") { 
							ElementType = ElementType.CondFalse, 
							Precedence = 2 } );
        }

        /// <summary>
        /// Assignment operators get the variable accessor at evaluation time; the target is written
        /// only when the left side is a Variable, and otherwise the value is just computed and
        /// returned.
        /// </summary>
        private void RegisterAssignmentTokens()
		{
			// assign ":="
			var tokenAssign = new AssignmentOperator(":=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// ensure variable setter has been defined
							if (variableProperty.Setter == null)
								throw new InvalidOperationException("Variable setter can not be null");

							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, rhs);
							}
							// The assigned value is also the result, so an assignment can be used
							// inside a larger expression.
							return rhs;
						}
            };
            RegisterToken(tokenAssign);

			// additive assignment "+="
			var tokenAdditiveAssign = new AssignmentOperator("+=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// only validate getter/setter when lhs is really a variable
							if (lhs is Variable)
							{
								// ensure variable getter has been defined
								if (variableProperty.Getter == null)
									throw new InvalidOperationException("Variable getter can not be null");
									
								// ensure variable setter has been defined
								if (variableProperty.Setter == null)
									throw new InvalidOperationException("Variable setter can not be null");
							}

							// only get/set the variable contents if lhs is really a variable
							Operand temp = (lhs is Variable ? variableProperty.Getter(((Variable)lhs).FieldName) : lhs);
							
							// evaluate operator
							Operand result = null;
							if (temp.IsNumeric && rhs.IsNumeric)
							{
								if (Double.IsNaN(temp.NumValue))
									throw new InvalidOperationException("left-side: is not a number");
								if (Double.IsNaN(rhs.NumValue))
									throw new InvalidOperationException("right-side: is not a number");
								result = new Operand(temp.NumValue + rhs.NumValue);
							}
							else // string concatentation
							{
								// As with "+", a non-numeric mix is joined as strings and stored
								// back in that form.
								result = new Operand(temp.StrValue + rhs.StrValue);
							}

							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, result);
							}
							return result;
						}
            };
            RegisterToken(tokenAdditiveAssign);
            
			// subtractive assignment "-="
			var tokenSubractiveAssign = new AssignmentOperator("-=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// only validate getter/setter when lhs is really a variable
							if (lhs is Variable)
							{
								// ensure variable getter has been defined
								if (variableProperty.Getter == null)
									throw new InvalidOperationException("Variable getter can not be null");
									
								// ensure variable setter has been defined
								if (variableProperty.Setter == null)
									throw new InvalidOperationException("Variable setter can not be null");
							}

							// only get/set the variable contents if lhs is really a variable
							Operand temp = (lhs is Variable ? variableProperty.Getter(((Variable)lhs).FieldName) : lhs);
							
							// evaluate operator
							Operand result = null;
							if (temp.IsNumeric && rhs.IsNumeric)
							{
								if (Double.IsNaN(temp.NumValue))
									throw new InvalidOperationException("left-side: is not a number");
								if (Double.IsNaN(rhs.NumValue))
									throw new InvalidOperationException("right-side: is not a number");
								result = new Operand(temp.NumValue - rhs.NumValue);
							}
							else // unhandled type combination
							{
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}

							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, result);
							}
							return result;
						}
            };
            RegisterToken(tokenSubractiveAssign);

			// multiplicative assignment "*="
			var tokenMultiplicativeAssign = new AssignmentOperator("*=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// only validate getter/setter when lhs is really a variable
							if (lhs is Variable)
							{
								// ensure variable getter has been defined
								if (variableProperty.Getter == null)
									throw new InvalidOperationException("Variable getter can not be null");
									
								// ensure variable setter has been defined
								if (variableProperty.Setter == null)
									throw new InvalidOperationException("Variable setter can not be null");
							}

							// only get/set the variable contents if lhs is really a variable
							Operand temp = (lhs is Variable ? variableProperty.Getter(((Variable)lhs).FieldName) : lhs);
							
							// evaluate operator
							Operand result = null;
							if (temp.IsNumeric && rhs.IsNumeric)
							{
								if (Double.IsNaN(temp.NumValue))
									throw new InvalidOperationException("left-side: is not a number");
								if (Double.IsNaN(rhs.NumValue))
									throw new InvalidOperationException("right-side: is not a number");
								result = new Operand(temp.NumValue * rhs.NumValue);
							}
							else // unhandled type combination
							{
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
								
							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, result);
							}
							return result;
						}
            };
            RegisterToken(tokenMultiplicativeAssign);

			// divide assignment "/="
			var tokenDivideAssign = new AssignmentOperator("/=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// only validate getter/setter when lhs is really a variable
							if (lhs is Variable)
							{
								// ensure variable getter has been defined
								if (variableProperty.Getter == null)
									throw new InvalidOperationException("Variable getter can not be null");
									
								// ensure variable setter has been defined
								if (variableProperty.Setter == null)
									throw new InvalidOperationException("Variable setter can not be null");
							}

							// only get/set the variable contents if lhs is really a variable
							Operand temp = (lhs is Variable ? variableProperty.Getter(((Variable)lhs).FieldName) : lhs);
							
							// evaluate operator
							Operand result = null;
							if (temp.IsNumeric && rhs.IsNumeric)
							{
								if (Double.IsNaN(temp.NumValue))
									throw new InvalidOperationException("left-side: is not a number");
								if (Double.IsNaN(rhs.NumValue))
									throw new InvalidOperationException("right-side: is not a number");
								result = new Operand(temp.NumValue / rhs.NumValue);
							}
							else // unhandled type combination
							{
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
								
							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, result);
							}
							return result;
						}
            };
            RegisterToken(tokenDivideAssign);

			// modulus assignment "%=" 
			var tokenModulusAssign = new AssignmentOperator("%=") {
						EvaluateDelegate = delegate(Operand lhs, Operand rhs, IVariableProperty variableProperty)
						{
							// only validate getter/setter when lhs is really a variable
							if (lhs is Variable)
							{
								// ensure variable getter has been defined
								if (variableProperty.Getter == null)
									throw new InvalidOperationException("Variable getter can not be null");
									
								// ensure variable setter has been defined
								if (variableProperty.Setter == null)
									throw new InvalidOperationException("Variable setter can not be null");
							}
							
							// only get/set the variable contents if lhs is really a variable
							Operand temp = (lhs is Variable ? variableProperty.Getter(((Variable)lhs).FieldName) : lhs);
							
							// evaluate operator
							Operand result = null;
							if (temp.IsNumeric && rhs.IsNumeric)
							{
								if (Double.IsNaN(temp.NumValue))
									throw new InvalidOperationException("left-side: is not a number");
								if (Double.IsNaN(rhs.NumValue))
									throw new InvalidOperationException("right-side: is not a number");
								// Unlike the "%" operator, this keeps the fractional part: 7.5 %=
								// 2 stores 1.5.
								result = new Operand(temp.NumValue % rhs.NumValue);
							}
							else // unhandled type combination
							{
								throw new InvalidOperationException("left-side and right-side can only be numeric");
							}
									
							// only set the variable contents if lhs is really a variable
							if (lhs is Variable)
							{
								variableProperty.Setter(((Variable)lhs).FieldName, result);
							}
							return result;
						}
            };
            RegisterToken(tokenModulusAssign);
		}
	
		#endregion
	}
}
