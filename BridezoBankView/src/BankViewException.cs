/*
 * Exception type whose constructors pass a message and optional inner cause to Exception.
 */
using System;
namespace Bridezo.BankView
{
    public class BankViewException : Exception
    {
        public BankViewException() {}
        public BankViewException(string s) : base(s) { }
        public BankViewException(string s, Exception e) : base(s, e) { }
    }
}
