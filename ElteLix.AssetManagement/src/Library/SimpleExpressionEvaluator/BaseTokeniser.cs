/*
 * Turns an expression string into a list of Element tokens using a list of registered tokens.
 * Tokenise calls Split to cut the text at quotes and registered token text, looks each word up,
 * and lets EvalToken classify literals, hex values, numbers and qualified names. It then adjusts
 * each result from the previous kept token: unary signs, identifiers before an opening bracket
 * becoming functions, and negation carried onto the next word. Tokens must be registered before
 * Tokenise is called, since splitting and lookup both read that list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ElteLix.AssetManagement.Library.Logging;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    /// <summary>
    /// Base tokeniser class
    /// </summary>
    public class BaseTokeniser : ITokeniser
    {
        /// <summary>
        /// Constructor
        /// </summary>
        protected BaseTokeniser()
        {
            RegisteredTokens = new List<Token>();
        }

        /// <summary>
        /// Method to convert a query string to a list of elements
        /// </summary>
        /// <param name="rpnExpression"></param>
        /// <returns></returns>
        public List<Element> Tokenise(string rpnExpression)
        {
            var elements = new List<Element>();
            var words = Split(rpnExpression);

            // lastToken is the last token actually added to the result, not the last word seen;
            // nextIdentifier holds a sign waiting to be prefixed to the next word.
            Token lastToken = null;
            bool addToken = true;
            string nextIdentifier = "";
            bool negate = false;

            for (int wordCount = 0; wordCount < words.Count; wordCount++)
            {
                var word = words[wordCount].Trim();

                if (word.Length > 0)
                {
                    if ((word[0] == '\'') || (word[0] == '"'))
                    {
                        // Doubled quote characters inside a quoted word collapse to one, keeping
                        // the opening quote, so 'it''s' becomes 'it's'. Words of three characters
                        // or fewer are left as they are.
                        if (word.Length > 3)
                        {
                            if ((word[0] == '"'))
                            {
                                word = word[0] + word.Substring(1).Replace("\"\"", "\"");
                            }
                            else
                            {
                                word = word[0] + word.Substring(1).Replace("''", "'");
                            }
                        }
                    }

                    // A sign held back in the previous pass is glued to this word before lookup,
                    // so - followed by 5 is looked up as -5.
                    var token = FindToken(nextIdentifier + word);

                    // A negation token is not added itself; it sets negate for the following
                    // token, unless the next word is an opening bracket, in which case it goes on
                    // as a normal token. The next word is compared untrimmed.
                    if ((token.Negate) && (wordCount + 1 < words.Count) && (words[wordCount + 1] != "("))
                    {
                        negate = true;
                        continue;
                    }

                    nextIdentifier = "";

                    EvalToken(token, negate);
                    negate = false;

                    if (token.IsOperator)
                    {
                        if ((word == "+") || (word == "-"))
                        {
                            // A + or - with no kept token before it, or after an operator, an
                            // opening bracket or a conditional branch token, is taken as unary and
                            // gets the unary precedence.
                            if ((lastToken == null) || (lastToken.IsOperator) || (lastToken.ElementType == ElementType.GroupStart) || 
                                (lastToken.ElementType == ElementType.CondFalse) || (lastToken.ElementType == ElementType.CondTrue))
                            {
                                token.Precedence = (int) Precedence.UnaryPlusMinus;
                            }
                            else if ((lastToken == null) || (lastToken.ElementType == ElementType.Function) || (lastToken.ElementType == ElementType.Argument))
                            {
                                addToken = false;
                                nextIdentifier = word;
                            }
                        }
                    }

                    // An opening bracket right after an identifier that starts with a letter, or
                    // is #, turns that identifier into a function, and the bracket itself is not
                    // added.
                    if (token.ElementType == ElementType.GroupStart)
                    {
                        if ((lastToken != null) && (lastToken.ElementType == ElementType.Identifier))
                        {
                            if ((Char.IsLetter(lastToken.StrValue, 0)) || (lastToken.StrValue == "#"))
                            {
                                lastToken.ElementType = ElementType.Function;
                                addToken = false;
                            }
                        }
                    }

                    if (addToken)
                    {
                        elements.Add(token);
                        lastToken = token;
                    }
                    addToken = true;
                }
            }

            return elements;
        }

        /// <summary>
        /// Only quotes and registered tokens end a word, so text between them, spaces included,
        /// becomes one trimmed word. A closing quote does not end the word, so a suffix such as x
        /// in 'FF'x stays attached for EvalToken. Empty strings can appear in the result; Tokenise
        /// skips them.
        /// </summary>
        private List<string> Split(string expression)
        {
            var result = new List<string>();
            int exprLen = expression.Length;
            int tokenStart = 0;
            bool inStringToken = false;
            char stringTokenChar = ' ';
            int charCount = 0;

            while (charCount < exprLen)
            {
                var nextChar = expression[charCount];

                if ((nextChar == '"') || (nextChar == '\''))
                {
                    if (inStringToken)
                    {
                        // Inside a string the same quote character twice in a row is an escaped
                        // quote and both are skipped; a single one ends the string. The other
                        // quote kind has no effect inside.
                        if (nextChar == stringTokenChar)
                        {
                            if (charCount + 1 < exprLen)
                            {
                                var charPlus1 = expression[charCount + 1];
                                if (nextChar == charPlus1)
                                {
                                    // repeated string token symbol
                                    charCount++;
                                }
                                else
                                {
                                    inStringToken = false;
                                }
                            }
                            else
                            {
                                inStringToken = false;
                            }
                        }
                    }
                    else
                    {
                        if (charCount > tokenStart)
                        {
                            result.Add(expression.Substring(tokenStart, charCount - tokenStart).Trim());
                        }

                        tokenStart = charCount;
                        inStringToken = true;
                        stringTokenChar = nextChar;
                    }

                    charCount++;
                }
                else
                {
                    if (!inStringToken)
                    {
                        var token = FindToken(expression, charCount);

                        if (token != null)
                        {
                            if (charCount > tokenStart)
                            {
                                result.Add(expression.Substring(tokenStart, charCount - tokenStart).Trim());
                            }

                            tokenStart = charCount;

                            charCount += token.StrValue.Length;
                            result.Add(expression.Substring(tokenStart, charCount - tokenStart).Trim());

                            tokenStart = charCount;
                        }
                        else
                        {
                            charCount++;
                        }

                    }
                    else
                    {
                        charCount++;
                    }
                }
            }

            if (tokenStart < exprLen)
            {
                result.Add(expression.Substring(tokenStart).Trim());
            }

            return result;
        }
        /// <summary>
        /// Tries registered tokens longest first, so a two-character operator wins over a
        /// one-character prefix of it; tokens of equal length keep registration order. Returns null
        /// when nothing matches at the position.
        /// </summary>
        private Token FindToken(string expression, int exp)
        {
            foreach (var token in RegisteredTokens.OrderByDescending(token => token.StrValue.Length))
            {
                // A token that would end exactly at the end of the expression is skipped unless it
                // is a group end, so the + in a+ stays part of the word.
                if ((exp + token.StrValue.Length == expression.Length) && (token.ElementType != ElementType.GroupEnd)) continue;

                if (exp + token.StrValue.Length <= expression.Length)
                {
                    var word = expression.Substring(exp, token.StrValue.Length);
                    if (String.Compare(token.StrValue, word, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Tokens containing letters must stand alone: a letter or one of #, _ or .
                        // right before or after the match rejects it, so and is not found inside
                        // band. Adjacent digits do not reject it.
                        if (word.Any(c => Char.IsLetter(c)))
                        {

                            if (new int[] { exp - 1, exp + word.Length }.Any(
                                                          i => i >= 0 && i < expression.Length && (Char.IsLetter(expression[i]) || "#_.".Contains(expression[i]))
                            ))
                                continue;
                        }

                        return token;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Looks the whole word up with invariant, case-insensitive comparison and returns Clone()
        /// of the first registered match; an unknown word becomes a new Token built from the word.
        /// </summary>
        private Token FindToken(string stringToken)
        {
            var foundToken = RegisteredTokens.FirstOrDefault(token => string.Compare(token.StrValue, stringToken, StringComparison.InvariantCultureIgnoreCase) == 0);
            if (foundToken != null) return (foundToken.Clone()) as Token;

            return new Token(stringToken);
        }

        /// <summary>
        /// Classifies a token by its text: quoted words become literals or hex-decoded values,
        /// words starting with a digit, dot or sign become constants when they parse, and
        /// identifiers are split at their last dot. Argument tokens skip the unquoted checks. The
        /// pending negation is stored in every case.
        /// </summary>
        private void EvalToken(Token token, bool negate)
        {
            var word = token.StrValue;

            var cfc = word[0];
            if ((cfc == '"') || (cfc == '\''))
            {
                // For a suffixed literal both quotes and the suffix are cut off: '4142'x passes
                // 4142 to HexString with two digits per character, while a u suffix uses four.
                cfc = word[word.Length - 1];
                if ((cfc == 'x') || (cfc == 'X'))
                {
                    HexString(token, word.Substring(1, word.Length - 3), ElementType.HexLiteral);
                }
                else if ((cfc == 'u') || (cfc == 'U'))
                {
                    HexString(token, word.Substring(1, word.Length - 3), ElementType.UCLiteral);
                }
                else
                {
                    token.ElementType = ElementType.Literal;
                    token.StrValue = word.Substring(1, word.Length - 2);
                }
            }
            else if (token.ElementType != ElementType.Argument)
            {
                cfc = word[0];
                if (Char.IsDigit(cfc) || (cfc == '.') || (cfc == '-') || (cfc == '+'))
                {
                    // A 0x prefix is decoded as hex, so 0xFF hands FF to HexString as a constant.
                    // A bare sign such as - fails the parse below and keeps its type.
                    if ((word.Length > 2) && (cfc == '0') && ((word[1] == 'x') || (word[1] == 'X')))
                    {
                        HexString(token, word.Substring(2), ElementType.Constant);
                    }
                    else
                    {
                        double val;
                        // Parses with the invariant culture, so '.' is the decimal separator on
                        // every machine. A word that fails to parse keeps its type.
                        if (Double.TryParse(word, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val))
                        {
                            token.ConstValue = val;
                            token.ElementType = ElementType.Constant;
                        }
                    }
                }

                if (token.ElementType == ElementType.Identifier)
                {
                    // Splits at the last dot: tbl.col gives qualifier tbl and name col. The
                    // qualifier is kept only when the dot is at index 1 or later.
                    int pos = word.LastIndexOf('.');
                    if (pos >= 0)
                    {
                        token.IsQualified = true;
                        token.Qualifier = "";
                        // A leading dot, as in .col, still marks the token qualified, with an
                        // empty qualifier and name col.
                        if (pos > 0)
                        {
                            token.Qualifier = word.Substring(0, pos);
                            token.StrValue = word.Substring(pos + 1);
                        }
                        else
                        {
                            token.StrValue = word.Substring(pos + 1);
                        }
                    }
                }
            }

            token.Negate = negate;
        }

        /// <summary>
        /// Decodes hexChar in groups of add digits, two for constants and hex literals and four for
        /// UCLiteral, appending one character per group. When the length is not a multiple of add
        /// the first group is short: ABC with add 2 gives l = 2, evalpos = -1 and groups A and BC.
        /// A group that fails to parse stops the loop and leaves the token unchanged.
        /// </summary>
        private void HexString(Token token, string hexChar, ElementType type)
        {
            int evalpos, done, c, l, i, add;
            var strBuf = new StringBuilder(100);
            add = 2;

            if (type == ElementType.UCLiteral)
            {
                add = 4;
            }

            l = (hexChar.Length + add - 1) / add;
            evalpos = 0;
            if ((l * add) != hexChar.Length)
            {
                evalpos = ((hexChar.Length) % add) - add;
            }

            var ch = hexChar.Substring(0, add + evalpos);

            done = 0;
            while ((done == 0) && (l > 0))
            {
                if (Int32.TryParse(ch,
                    System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.CurrentCulture, out i))
                {
                    strBuf.Append((char)i);
                }
                else
                {
                    done = -1;
                }
                evalpos += add;
                if ((l = l - 1) > 0)
                {
                    ch = hexChar.Substring(evalpos, add);
                }
            }

            if (done == 0)
            {
                token.StrValue = strBuf.ToString();
                token.ElementType = type;
                // For constants the whole digit string is also parsed as a 64-bit value and
                // StrValue becomes its decimal text, FF giving 255, while ConstValue stays NaN; if
                // it does not fit, the token becomes a hex literal holding the decoded characters.
                if (type == ElementType.Constant)
                {
                    token.ConstValue = Double.NaN;
                    long lval;
                    if (Int64.TryParse(hexChar,
                        System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.CurrentCulture, out lval))
                    {
                        token.StrValue = lval.ToString();

                    }
                    else
                    {
                        token.ElementType = ElementType.HexLiteral;
                    }

                }
            }
        }

 
        private IList<Token> RegisteredTokens { get; set; }

        /// <summary>
        /// Registers tokens with tokeniser
        /// </summary>
        /// <param name="token"></param>
        public void RegisterToken(Token token)
        {
            RegisteredTokens.Add(token);
        }
    }
}
