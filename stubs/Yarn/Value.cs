// Stand-in for Yarn Spinner 1.x's Yarn.Value (a variable's value with Yarn 1's conversions) and Yarn.ReturningFunction.
using System;
using System.Globalization;

namespace Yarn
{
    /// <summary>A function that scripts can call; its result becomes a Value.</summary>
    public delegate object ReturningFunction(Value[] parameters);

    public class Value
    {
        public enum Type { Number, String, Bool, Null }

        public static readonly Value NULL = new Value(null);

        readonly float _number;
        readonly string _string;
        readonly bool _bool;

        public Type type { get; }

        /// <summary>Numbers of any kind, strings, bools, null or another Value.</summary>
        public Value(object value)
        {
            switch (value)
            {
                case null:
                    type = Type.Null;
                    break;
                case Value other:
                    type = other.type;
                    _number = other._number;
                    _string = other._string;
                    _bool = other._bool;
                    break;
                case string s:
                    type = Type.String;
                    _string = s;
                    break;
                case bool b:
                    type = Type.Bool;
                    _bool = b;
                    break;
                case IConvertible number when !(value is char) && !(value is DateTime):
                    type = Type.Number;
                    _number = Convert.ToSingle(number, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new ArgumentException($"A Yarn value cannot hold a {value.GetType()}");
            }
        }

        /// <summary>A string reads as its number, or 0; true is 1; null is 0.</summary>
        public float AsNumber
        {
            get
            {
                switch (type)
                {
                    case Type.Number: return _number;
                    case Type.String: return float.TryParse(_string, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;
                    case Type.Bool: return _bool ? 1f : 0f;
                    default: return 0f;
                }
            }
        }

        /// <summary>A number is true unless 0 or NaN; a string unless empty; null is false.</summary>
        public bool AsBool
        {
            get
            {
                switch (type)
                {
                    case Type.Number: return !float.IsNaN(_number) && _number != 0f;
                    case Type.String: return !string.IsNullOrEmpty(_string);
                    case Type.Bool: return _bool;
                    default: return false;
                }
            }
        }

        /// <summary>Bools read "True"/"False", null reads "null".</summary>
        public string AsString
        {
            get
            {
                switch (type)
                {
                    case Type.Number: return float.IsNaN(_number) ? "NaN" : _number.ToString(CultureInfo.InvariantCulture);
                    case Type.String: return _string;
                    case Type.Bool: return _bool.ToString();
                    default: return "null";
                }
            }
        }

        public override string ToString() => AsString;
    }
}
