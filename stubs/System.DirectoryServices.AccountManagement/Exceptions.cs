// Stand-in for the exceptions of System.DirectoryServices.AccountManagement (.NET Framework) that the
// stand-in raises: PasswordException (wrong old password, new password refused), PrincipalServerDownException
// (no directory server answers), PrincipalOperationException (another directory failure), and their base.
using System;

namespace System.DirectoryServices.AccountManagement
{
    [Serializable]
    public abstract class PrincipalException : SystemException
    {
        protected PrincipalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class PasswordException : PrincipalException
    {
        // hresult: the Win32 error as an HRESULT, e.g. 0x80070056 ERROR_INVALID_PASSWORD
        internal PasswordException(string message, int hresult, Exception innerException)
            : base(message, innerException)
        {
            HResult = hresult;
        }
    }

    [Serializable]
    public class PrincipalServerDownException : PrincipalException
    {
        internal PrincipalServerDownException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    [Serializable]
    public class PrincipalOperationException : PrincipalException
    {
        internal PrincipalOperationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
