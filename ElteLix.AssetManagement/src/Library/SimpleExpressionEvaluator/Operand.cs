/*
 * Holds one evaluation value in an object field that is a double, a bool, a string or null, with
 * type tests and converting getters. Strings given to the string constructor or SetValue(string)
 * are normalised. Numeric text becomes a double, and "true" or "false" in any case become
 * booleans, so "3" and 3 end up as the same kind.
 */
using System;

namespace ElteLix.AssetManagement.Library.SimpleExpressionEvaluator
{
    public class Operand
    {
        private Object _value;

        public Operand()
        {}

        public Operand(string value)
        {
            SetValue(value);
        }

        public Operand(double value)
        {
            SetValue(value);
        }

        public Operand(bool value)
        {
            SetValue(value);
        }

        /// <summary>
        /// Literal tokens keep their text verbatim, so a quoted "12" stays a string. Constants take
        /// ConstValue, and other token kinds go through SetValue(string) and may become numbers or
        /// booleans. A token reporting IsNull leaves the value null.
        /// </summary>
        public Operand(Token token)
        {
            if (!token.IsNull)
            {
                if (token.ElementType == ElementType.Literal)
                    _value = token.StrValue;
                else if (token.ElementType == ElementType.HexLiteral)
                    SetValue(token.StrValue);
                else if (token.ElementType == ElementType.Constant)
                    SetValue(token.ConstValue);
                else
                    SetValue(token.StrValue);
            }
        }

        public void SetValue(bool value)
        {
            _value = value;
        }

        public void SetValue(string value)
        {
            double result;

            // double.TryParse uses the current culture, so under en-US "1,000" becomes 1000 rather
            // than staying text.
            if (double.TryParse(value, out result))
                SetValue(result);
            else if (String.Compare(value, "true", StringComparison.InvariantCultureIgnoreCase) == 0)
                SetValue(true);
            else if (String.Compare(value, "false", StringComparison.InvariantCultureIgnoreCase) == 0)
                SetValue(false);
            else
                _value = value;
        }

        public void SetValue(double value)
        {
            _value = value;
        }

        public void SetValue()
        {
            _value = null;
        }

        public bool IsString
        {
            get
            {
                return (_value != null) && ((Type.GetTypeCode(_value.GetType()) == TypeCode.String));
            }
        }

        public bool IsBoolean
        {
            get
            {
                return (_value != null) && ((Type.GetTypeCode(_value.GetType()) == TypeCode.Boolean));
            }
        }

        /// <summary>
        /// Tests the runtime type code. This class's setters store only doubles, but the other
        /// numeric codes listed would pass as well.
        /// </summary>
        public bool IsNumeric
        {
            get
            {
                if (_value != null)
                {
                    TypeCode typeCode = Type.GetTypeCode(_value.GetType());

                    if ((typeCode == TypeCode.Int16) || (typeCode == TypeCode.Int32) || (typeCode == TypeCode.Int64) ||
                        (typeCode == TypeCode.UInt16) || (typeCode == TypeCode.UInt32) || (typeCode == TypeCode.UInt64) ||
                        (typeCode == TypeCode.Single) || (typeCode == TypeCode.Double) || (typeCode == TypeCode.Decimal))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Convert.ToString gives an empty string for null, and formats doubles in the current
        /// culture.
        /// </summary>
        public string StrValue
        {
            get { return Convert.ToString(_value); }
        }

        public double NumValue
        {
            get
            {
                if (IsBoolean)
                {
                    if (!BoolValue)
                        return (0);
                    else
                        return (1);
                }

                return Convert.ToDouble(_value);
            }
        }

        /// <summary>
        /// Convert.ToBoolean gives false for null and true for non-zero numbers, and throws a
        /// FormatException for strings other than true or false.
        /// </summary>
        public bool BoolValue
        {
            get { return Convert.ToBoolean(_value); }
        }

        public bool IsNull
        {
            get { return _value == null; }
        }

        public object Value
        {
            get { return _value; }
        }
    }
}
