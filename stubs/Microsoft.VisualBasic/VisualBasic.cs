// Stand-in for the Microsoft.VisualBasic runtime (Microsoft.VisualBasic.dll), which Debian's Mono lacks.
// Only the Microsoft.VisualBasic members that the project's sources call, with VB semantics.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace Microsoft.VisualBasic
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class HideModuleNameAttribute : Attribute { }

    public enum CompareMethod { Binary = 0, Text = 1 }

    // Same bit layout as the Win32 MessageBox flags: buttons in 0x0F, icon in 0xF0.
    [Flags]
    public enum MsgBoxStyle
    {
        OkOnly = 0, YesNo = 4,
        Critical = 16, Question = 32, Exclamation = 48, Information = 64,
    }

    public enum MsgBoxResult { Ok = 1, Cancel = 2, Abort = 3, Retry = 4, Ignore = 5, Yes = 6, No = 7 }

    public sealed class Constants
    {
        private Constants() { }
        public const MsgBoxStyle vbCritical = MsgBoxStyle.Critical;
    }

    public sealed class Interaction
    {
        private Interaction() { }

        // A Windows Forms message box over the active form; the title defaults to the calling assembly's name.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static MsgBoxResult MsgBox(object Prompt, MsgBoxStyle Buttons = MsgBoxStyle.OkOnly, object Title = null)
        {
            string title = Title == null ? Assembly.GetCallingAssembly().GetName().Name : Conversions.ToString(Title);
            int style = (int)Buttons;
            var options = (MessageBoxOptions)(style & 0x180000);            // MsgBoxRight, MsgBoxRtlReading
            var defButton = (MessageBoxDefaultButton)(style & 0x300);       // DefaultButton1..3
            DialogResult r = MessageBox.Show(options == 0 ? Form.ActiveForm : null, Conversions.ToString(Prompt), title,
                                             (MessageBoxButtons)(style & 0x0F), (MessageBoxIcon)(style & 0xF0), defButton, options);
            return (MsgBoxResult)(int)r;
        }
    }

    public sealed class Information
    {
        private Information() { }
        public static ErrObject Err() => ProjectData.Err;
    }

    // VB's Err: the exception last recorded with ProjectData.SetProjectError, as a VB error number and description.
    public sealed class ErrObject
    {
        private Exception exception;
        internal ErrObject() { }

        internal void CaptureException(Exception ex) => exception = ex;

        public void Clear() => exception = null;

        public int Number => exception == null ? 0 : MapExceptionToNumber(exception);

        public string Description => exception == null ? "" : exception.Message;

        private static int MapExceptionToNumber(Exception e)
        {
            Type t = e.GetType();
            if (t == typeof(IndexOutOfRangeException) || t == typeof(RankException)) return 9;
            if (t == typeof(DivideByZeroException)) return 11;
            if (t == typeof(OverflowException)) return 6;
            if (e is NotFiniteNumberException nf) return nf.OffendingNumber == 0 ? 11 : 6;
            if (t == typeof(NullReferenceException)) return 91;
            if (e is AccessViolationException) return -2147467261;
            if (t == typeof(InvalidCastException) || t == typeof(NotSupportedException) || t == typeof(FormatException)) return 13;
            if (t == typeof(COMException))   // an HRESULT in VB's facility (0x800A....) carries the VB error number in its low word
                return (((COMException)e).ErrorCode & 0xFFFF0000) == 0x800A0000 ? ((COMException)e).ErrorCode & 0xFFFF : ((COMException)e).ErrorCode;
            if (t == typeof(SEHException)) return 99;
            if (t == typeof(DllNotFoundException) || t == typeof(FileNotFoundException)) return 53;
            if (t == typeof(EntryPointNotFoundException)) return 453;
            if (t == typeof(TypeLoadException)) return 429;
            if (t == typeof(OutOfMemoryException)) return 7;
            if (t == typeof(DirectoryNotFoundException)) return 76;
            if (t == typeof(IOException)) return 57;
            if (e is MissingMemberException) return 438;
            if (e is InvalidOleVariantTypeException) return 458;
            return 5;   // "Procedure call or argument is not valid"
        }
    }

    public sealed class DateAndTime
    {
        private DateAndTime() { }
        public static DateTime Now => DateTime.Now;
    }

    public sealed class Strings
    {
        private Strings() { }

        public static int Len(string Expression) => Expression?.Length ?? 0;

        public static string Left(string str, int Length)
        {
            if (Length < 0) throw new ArgumentException("Argument 'Length' must be greater or equal to zero.", nameof(Length));
            if (Length == 0 || str == null) return "";
            return Length >= str.Length ? str : str.Substring(0, Length);
        }

        // VB Replace: the result starts at Start (1-based); Nothing when Expression is Nothing or shorter than Start, "" included.
        public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1,
                                     CompareMethod Compare = CompareMethod.Binary)
        {
            if (Count < -1) throw new ArgumentException("Argument 'Count' must be greater or equal to -1.", nameof(Count));
            if (Start <= 0) throw new ArgumentException("Argument 'Start' must be greater than zero.", nameof(Start));
            if (Expression == null || Start > Expression.Length) return null;
            if (Start != 1) Expression = Expression.Substring(Start - 1);
            if (string.IsNullOrEmpty(Find) || Count == 0) return Expression;
            if (Count == -1) Count = Expression.Length;
            CompareInfo ci = Compare == CompareMethod.Text ? CultureInfo.CurrentCulture.CompareInfo : CultureInfo.InvariantCulture.CompareInfo;
            CompareOptions opts = Compare == CompareMethod.Text ? CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth
                                                                 : CompareOptions.Ordinal;
            var sb = new System.Text.StringBuilder(Expression.Length);
            int pos = 0;
            for (int n = 0; n < Count; n++)
            {
                int hit = ci.IndexOf(Expression, Find, pos, opts);
                if (hit < 0) break;
                sb.Append(Expression, pos, hit - pos).Append(Replacement);
                pos = hit + Find.Length;
            }
            return sb.Append(Expression, pos, Expression.Length - pos).ToString();
        }
    }
}
