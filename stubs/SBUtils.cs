// Stand-in for the SecureBlackbox library (namespaces SBUtils, SBUnicode, SBStringList): not the
// real library, only the members MTTransporter calls. See README.md.
using System;

namespace SBUtils
{
    public class __Global
    {
        /// <summary>
        /// The stand-in holds no licence and accepts no key: every key is refused.
        /// </summary>
        public static void SetLicenseKey(string Key)
        {
            string message = "SecureBlackbox stand-in: licence key refused; this stand-in accepts no licence key.";
            Console.Error.WriteLine(message);
            throw new InvalidOperationException(message);
        }
    }
}

namespace SBUnicode
{
    public class __Global
    {
        /// <summary>
        /// Nothing to set up: .NET strings are already Unicode.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}

namespace SBStringList
{
    public class TElStringList
    {
    }
}
