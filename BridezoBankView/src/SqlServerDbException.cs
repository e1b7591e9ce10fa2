/*
 * Exception type whose constructors pass a message and optional inner cause to Exception.
 */
using System;
namespace Bridezo.BankView
{
    public class SqlServerDbException : Exception
    {
        public SqlServerDbException() {}
        public SqlServerDbException(string s) : base(s) { }
        public SqlServerDbException(string s, Exception e) : base(s, e) { }
    }
}
