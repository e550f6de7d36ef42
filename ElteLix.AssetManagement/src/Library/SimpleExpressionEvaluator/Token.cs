/*
 * The lexical unit shared by the tokeniser, parser and operators. Alongside the text and element
 * type kept in Element, it holds precedence and associativity for operator ordering, a numeric
 * constant, a qualifier, a negate flag and OpIndex. OpIndex is the output slot the parser records
 * for conditional tokens. Clone builds a new instance through the copy constructor, and subclasses
 * override it to keep their own data.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class Token : Element, ICloneable
    {
        private double constant;
        private string qualifier;
        private int precedence;
        private Association assoc;
        private int opIndex;
        private bool negate;

        /// <summary>
        /// A Null-type token with empty text; the parser emits one as the placeholder for an empty
        /// function argument. OpIndex -1 means no output slot has been assigned.
        /// </summary>
        public Token()
            : base("")
        {
            this.ElementType = ElementType.Null;
            this.qualifier = "";
            this.precedence = 0;
            this.opIndex = -1;
            this.assoc = Association.NA;
            this.negate = false;
        }

        /// <summary>
        /// A token built from text defaults to Identifier with precedence 0, so AddStack pops
        /// nothing for it unless its type and precedence are changed afterward.
        /// </summary>
        public Token(string strValue)
            : base(strValue)
        {
            this.ElementType = ElementType.Identifier;
            this.qualifier = "";
            this.precedence = 0;
            this.opIndex = -1;
            this.assoc = Association.NA;
        }

        /// <summary>
        /// Copies through the property setters. Assigning Qualifier sets IsQualified, so every copy
        /// counts as qualified and carries an empty qualifier when the source had none.
        /// </summary>
        public Token(Token token)
            : base(token)
        {
            Association = token.Association;
            Precedence = token.Precedence;
            ConstValue = token.ConstValue;
            OpIndex = token.OpIndex;
            Qualifier = token.Qualifier;
            Negate = token.Negate;
        }

        /// <summary>
        /// Relies on the order of ElementType: every value declared at or after Operator counts as
        /// an operator.
        /// </summary>
        public bool IsOperator
        {
            get
            {
                return this.ElementType >= ElementType.Operator;
            }
        }

        /// <summary>
        /// Being unary is inferred only from precedence 16, the value NOT uses in
        /// ExtendedTokeniser. Any operator given 16 is treated the same way.
        /// </summary>
        public bool IsMonadic
        {
            get { return this.precedence == 16; }
        }

        public bool Negate
        {
            get
            {
                return negate;
            }

            set
            {
                negate = value;
            }
        }

        public Association Association
        {
            get
            {
                return assoc;
            }

            set
            {
                assoc = value;
            }
        }

        public int Precedence
        {
            get
            {
                return precedence;
            }

            set
            {
                precedence = value;
            }
        }
        public double ConstValue
        {
            get
            {
                return constant;
            }

            set
            {
                constant = value;
            }
        }

        public int OpIndex
        {
            get
            {
                return opIndex;
            }

            set
            {
                opIndex = value;
            }
        }

        /// <summary>
        /// The getter returns an empty string unless IsQualified is set, and setting a value marks
        /// the token as qualified.
        /// </summary>
        public string Qualifier
        {
            get
            {
                string result = "";
                if (IsQualified)
                    result = qualifier;
                return result;
            }
            set
            {
                qualifier = value;
                IsQualified = true;
            }
        }

        /// <summary>
        /// Reads the raw field, so a token "x" of type Identifier with qualifier "t" shows as
        /// "Identifier x t".
        /// </summary>
        public override string ToString()
        {
            string displayString = String.Format("{0} {1}", this.ElementType, this.StrValue);
            if (qualifier.Length > 0)
                displayString += " " + qualifier;
            return (displayString);
        }

        public virtual object Clone()
        {
            return new Token(this);
        }
    }
}
