/*
 * Evaluates the converter parameter as an arithmetic expression over the bound value by recursive
 * descent. Sum handles + and -, Product handles * and /, and Factor handles unary minus,
 * parentheses, the parse calls, values[] and literals. So * and / bind tighter, and equal
 * operators group left. Any failure, such as a bad index, a non-numeric value or a syntax error,
 * ends as a null result.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ElteLix.ManagedPrintServices.Client.Agent.Discovery.Converters
{
    /// <summary>
    /// One-way converter that evaluates the arithmetic expression given as ConverterParameter,
    /// e.g. "Int32.Parse(values[0])-385". values[0] is the bound value; the expression may use
    /// numbers, + - * /, parentheses, Int32.Parse (truncates) and Double.Parse. The result is a
    /// double, or null when the value or expression cannot be evaluated.
    /// </summary>
    public class ArithmeticConverter : IValueConverter
    {
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A null parameter becomes an empty string, which Number cannot parse, so it also
                // yields null.
                var parser = new Parser(System.Convert.ToString(parameter, CultureInfo.InvariantCulture), new[] { value });
                return parser.Evaluate();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private sealed class Parser
        {
            private readonly string text;
            private readonly object[] values;
            private int position;

            public Parser(string text, object[] values)
            {
                // Only spaces are stripped, so "values[0] - 385" parses like "values[0]-385". Tabs
                // and other whitespace are not stripped.
                this.text = text.Replace(" ", string.Empty);
                this.values = values;
            }

            public double Evaluate()
            {
                double result = Sum();
                // Leftover text that no rule consumed, such as the ")" in "1)", is an error rather
                // than being ignored.
                if (position != text.Length)
                {
                    throw new FormatException("Unexpected '" + text[position] + "' in " + text);
                }

                return result;
            }

            private double Sum()
            {
                double result = Product();
                while (position < text.Length && (text[position] == '+' || text[position] == '-'))
                {
                    // The operator is consumed before its right operand is parsed, so "10-2-3"
                    // gives (10-2)-3 = 5.
                    result = text[position++] == '+' ? result + Product() : result - Product();
                }

                return result;
            }

            private double Product()
            {
                double result = Factor();
                while (position < text.Length && (text[position] == '*' || text[position] == '/'))
                {
                    result = text[position++] == '*' ? result * Factor() : result / Factor();
                }

                return result;
            }

            private double Factor()
            {
                if (Accept("-")) return -Factor();
                if (Accept("("))
                {
                    double inner = Sum();
                    Expect(")");
                    return inner;
                }

                // Int32.Parse( accepts any subexpression, and Math.Truncate cuts toward zero: 7.9
                // gives 7 and -7.9 gives -7.
                if (Accept("Int32.Parse(")) return Math.Truncate(Argument());
                if (Accept("Double.Parse(")) return Argument();
                if (Accept("values["))
                {
                    // Convert passes a one-element array, so only index 0 exists. Any other index
                    // throws, and the converter returns null.
                    int index = (int)Number();
                    Expect("]");
                    return System.Convert.ToDouble(values[index], CultureInfo.InvariantCulture);
                }

                return Number();
            }

            private double Argument()
            {
                double argument = Sum();
                Expect(")");
                return argument;
            }

            private double Number()
            {
                int start = position;
                // Only digits and dots are read here. A leading minus is handled by Factor.
                while (position < text.Length && (char.IsDigit(text[position]) || text[position] == '.'))
                {
                    position++;
                }

                return double.Parse(text.Substring(start, position - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private bool Accept(string token)
            {
                // Case-sensitive ordinal match of the token at the current position. On a
                // mismatch, position is left unchanged.
                if (string.CompareOrdinal(text, position, token, 0, token.Length) != 0) return false;
                position += token.Length;
                return true;
            }

            private void Expect(string token)
            {
                if (!Accept(token)) throw new FormatException("Expected '" + token + "' in " + text);
            }
        }
    }
}
