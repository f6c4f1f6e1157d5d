// Stand-in for the Microsoft.VisualBasic runtime (Microsoft.VisualBasic.dll), which Debian's Mono lacks.
// Only the Microsoft.VisualBasic members that the project's sources call, with VB semantics.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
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
            DialogResult r = MessageBox.Show(Form.ActiveForm, Conversions.ToString(Prompt), title,
                                             (MessageBoxButtons)(style & 0x0F), (MessageBoxIcon)(style & 0xF0));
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

        // VB's number for an error without a number of its own ("Procedure call or argument is not valid"); the callers
        // only ask whether there is an error.
        public int Number => exception == null ? 0 : 5;

        public string Description => exception == null ? "" : exception.Message;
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

        // VB Replace as the callers call it (Start 1, Count -1, CompareMethod.Binary): every occurrence, ordinal; Nothing
        // when Expression is Nothing or "".
        public static string Replace(string Expression, string Find, string Replacement, int Start = 1, int Count = -1,
                                     CompareMethod Compare = CompareMethod.Binary)
        {
            if (string.IsNullOrEmpty(Expression)) return null;
            if (string.IsNullOrEmpty(Find)) return Expression;
            return Expression.Replace(Find, Replacement);
        }
    }
}
