// Stand-in for the Microsoft.VisualBasic runtime (Microsoft.VisualBasic.dll), which Debian's Mono lacks.
// Only the Microsoft.VisualBasic.CompilerServices members that the project's sources call, with VB semantics.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: AssemblyVersion("10.0.0.0")]
[assembly: AssemblyFileVersion("10.0.0.0")]
[assembly: AssemblyTitle("Microsoft.VisualBasic (stand-in for Mono on Linux)")]

namespace Microsoft.VisualBasic.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class StandardModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class DesignerGeneratedAttribute : Attribute { }

    // The state behind Err: one ErrObject per thread, as in VB.
    public sealed class ProjectData
    {
        [ThreadStatic] private static ErrObject err;
        internal static ErrObject Err => err ?? (err = new ErrObject());

        private ProjectData() { }
        public static void SetProjectError(Exception ex) => Err.CaptureException(ex);
        public static void ClearProjectError() => Err.Clear();
    }

    public sealed class ObjectFlowControl
    {
        private ObjectFlowControl() { }

        // SyncLock on a value type would lock a fresh box each time.
        public static void CheckForSyncLockOnValueType(object Expression)
        {
            if (Expression != null && Expression.GetType().IsValueType)
                throw new ArgumentException("'SyncLock' operand cannot be of type '" + Expression.GetType().Name +
                                            "' because '" + Expression.GetType().Name + "' is not a reference type.");
        }
    }

    public sealed class Operators
    {
        private Operators() { }
        internal const CompareOptions TextFlags = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

        // VB string comparison: Nothing equals "", Option Compare Text is culture-aware and case-insensitive.
        public static int CompareString(string Left, string Right, bool TextCompare)
        {
            if ((object)Left == Right) return 0;
            if (Left == null) return Right.Length == 0 ? 0 : -1;
            if (Right == null) return Left.Length == 0 ? 0 : 1;
            int r = TextCompare ? CultureInfo.CurrentCulture.CompareInfo.Compare(Left, Right, TextFlags)
                                : string.CompareOrdinal(Left, Right);
            return r == 0 ? 0 : r > 0 ? 1 : -1;
        }

        public static bool ConditionalCompareObjectEqual(object Left, object Right, bool TextCompare)
            => CompareObject(Left, Right, TextCompare) == 0;

        // Late-bound comparison by VB's rules for the strings and Booleans the callers compare: Nothing takes the other side's
        // default value, strings compare as strings, a string against a Boolean compares as Boolean.
        private static int CompareObject(object l, object r, bool text)
        {
            TypeCode tl = Convert.GetTypeCode(l), tr = Convert.GetTypeCode(r);
            if (tl == TypeCode.Empty && tr == TypeCode.Empty) return 0;
            if (tl == TypeCode.Empty) { l = DefaultOf(tr, r); tl = tr; }
            if (tr == TypeCode.Empty) { r = DefaultOf(tl, l); tr = tl; }
            bool sl = tl == TypeCode.String || tl == TypeCode.Char, sr = tr == TypeCode.String || tr == TypeCode.Char;
            if (sl && sr) return CompareString(l.ToString(), r.ToString(), text);
            if (tl == TypeCode.Boolean && (tr == TypeCode.Boolean || tr == TypeCode.String) ||
                tr == TypeCode.Boolean && tl == TypeCode.String)
            {
                bool a = Conversions.ToBoolean(l), b = Conversions.ToBoolean(r);
                return a == b ? 0 : a ? -1 : 1;   // True is -1 in VB, so True < False
            }
            throw new InvalidCastException("Operator '=' is not defined for type '" + l.GetType().Name + "' and type '" + r.GetType().Name + "'.");
        }

        private static object DefaultOf(TypeCode tc, object other)
            => tc == TypeCode.String ? "" : other.GetType().IsValueType ? Activator.CreateInstance(other.GetType())
             : throw new InvalidCastException("Operator '=' is not defined for type '" + other.GetType().Name + "' and Nothing.");

        internal static bool IsNumeric(TypeCode tc) => tc == TypeCode.Boolean || tc >= TypeCode.SByte && tc <= TypeCode.Decimal;
    }

    public sealed class Conversions
    {
        private Conversions() { }

        public static string ToString(int Value) => Value.ToString(null, null);
        public static string ToString(long Value) => Value.ToString(null, null);
        public static string ToString(ulong Value) => Value.ToString(null, null);

        // CStr(Object): Nothing stays Nothing, Booleans are "True"/"False", numbers in the current culture.
        public static string ToString(object Value)
        {
            switch (Value)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "True" : "False";
                case char c: return c.ToString();
                case char[] a: return new string(a);
                case IConvertible ic when Operators.IsNumeric(ic.GetTypeCode()): return ((IFormattable)Value).ToString(null, null);
            }
            throw CastError(Value, "String");
        }

        public static int ToInteger(string Value)
        {
            if (Value == null) return 0;
            return checked((int)Math.Round(ParseDouble(Value, "Integer")));   // CInt rounds half to even
        }

        public static int ToInteger(object Value)
        {
            switch (Value)
            {
                case null: return 0;
                case string s: return ToInteger(s);
                case bool b: return b ? -1 : 0;
                case float _: case double _: return checked((int)Math.Round(Convert.ToDouble(Value)));
                case IConvertible ic when Operators.IsNumeric(ic.GetTypeCode()): return (int)Math.Round(Convert.ToDecimal(Value));
            }
            throw CastError(Value, "Integer");
        }

        public static bool ToBoolean(object Value)
        {
            switch (Value)
            {
                case null: return false;
                case bool b: return b;
                case string s:
                    if (string.Compare(s, bool.FalseString, true, CultureInfo.CurrentCulture) == 0) return false;
                    if (string.Compare(s, bool.TrueString, true, CultureInfo.CurrentCulture) == 0) return true;
                    return ParseDouble(s, "Boolean") != 0;
                case IConvertible ic when Operators.IsNumeric(ic.GetTypeCode()): return Convert.ToDouble(Value) != 0;
            }
            throw CastError(Value, "Boolean");
        }

        private const NumberStyles VbNumber = NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign |
            NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingSign | NumberStyles.AllowParentheses |
            NumberStyles.AllowTrailingWhite | NumberStyles.AllowCurrencySymbol;

        private static double ParseDouble(string s, string target)
        {
            if (double.TryParse(s, VbNumber, CultureInfo.CurrentCulture, out double d)) return d;
            throw new InvalidCastException("Conversion from string \"" + (s.Length > 32 ? s.Substring(0, 32) : s) + "\" to type '" + target + "' is not valid.");
        }

        private static InvalidCastException CastError(object v, string target)
            => new InvalidCastException("Conversion from type '" + (v == null ? "Nothing" : v.GetType().Name) + "' to type '" + target + "' is not valid.");
    }

    // The pre-VB 2005 string helper some of the sources still call.
    public sealed class StringType
    {
        private StringType() { }

        public static int StrCmp(string sLhs, string sRhs, bool TextCompare)
        {
            if ((object)sLhs == sRhs) return 0;
            if (sLhs == null) return -sRhs.Length;
            if (sRhs == null) return sLhs.Length;
            return TextCompare ? CultureInfo.CurrentCulture.CompareInfo.Compare(sLhs, sRhs, Operators.TextFlags)
                               : string.CompareOrdinal(sLhs, sRhs);
        }
    }

    public sealed class NewLateBinding
    {
        private NewLateBinding() { }

        // obj.Member(args) resolved at run time, case-insensitively, against a property, field or method of that name.
        public static object LateGet(object Instance, Type Type, string MemberName, object[] Arguments, string[] ArgumentNames,
                                     Type[] TypeArguments, bool[] CopyBack)
        {
            Type t = Type ?? Instance?.GetType() ?? throw new NullReferenceException("Object variable or With block variable not set.");
            object[] args = Arguments ?? new object[0];
            BindingFlags flags = BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy | BindingFlags.Static |
                                 (Instance != null ? BindingFlags.Instance : 0);
            MemberInfo[] found = t.GetMember(MemberName, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method, flags);
            if (found.Length == 0)
                throw new MissingMemberException("Public member '" + MemberName + "' on type '" + t.Name + "' not found.");
            if (found[0] is FieldInfo f && args.Length == 0) return f.GetValue(Instance);
            BindingFlags kind = Array.Exists(found, m => m is PropertyInfo) ? BindingFlags.GetProperty : BindingFlags.InvokeMethod;
            if (TypeArguments != null && TypeArguments.Length > 0 || CopyBack != null)
                throw new NotSupportedException("Late-bound calls with type arguments or ByRef copy-back are not supported by this stand-in.");
            try
            {
                return t.InvokeMember(found[0].Name, flags | kind, null, Instance, args, null, null,
                                      ArgumentNames != null && ArgumentNames.Length > 0 ? ArgumentNames : null);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
