/*
 * Represents a function call in the RPN output. It is copied from its Function token and keeps the
 * token text as Name, the token's qualifier and an argument count that the parser raises as it
 * reads the call's arguments.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class Function : Element
    {
        private string qualifier;
        private int argCount;

        public Function(Token token)
            : base(token)
        {
            qualifier = token.Qualifier;
            // Starts at zero. ExpressionParser adds one for each separator and one more for a
            // non-empty final argument.
            argCount = 0;
        }

        public string Name
        {
            get { return StrValue; }
        }

        public override string ToString()
        {
            return String.Format("{0} {1} {2}", ElementType, StrValue, argCount);
        }

        public int ArgCount
        {
            get
            {
                return argCount;
            }
            set
            {
                argCount = value;
            }
        }

        public string Qualifier
        {
            get
            {
                return qualifier;
            }
        }
    }
}
