using System;
using System.Net.Mail;

namespace CYNOVIA
{
    /// <summary>
    /// Checks e-mail addresses given by users.
    /// </summary>
    public static class EmailValidator
    {
        /// <summary>
        /// Throws FormatException when email is not a plain address (user@host). An empty value (no
        /// address) is allowed.
        /// </summary>
        public static void ValidateEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
                return;

            MailAddress address;
            try
            {
                address = new MailAddress(email);
            }
            catch (FormatException)
            {
                address = null;
            }
            if (address == null || address.Address != email)
                throw new FormatException(string.Format("invalid e-mail address '{0}'", email));
        }
    }
}
