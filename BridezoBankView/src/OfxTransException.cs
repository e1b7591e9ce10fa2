/*
 * Exception type whose constructors pass a message and optional inner cause to Exception.
 */
using System;
namespace Bridezo.BankView
{
    public class OfxTransException : Exception
    {
        public OfxTransException() {}
        public OfxTransException(string s) : base(s) { }
        public OfxTransException(string s, Exception e) : base(s, e) { }
    }
}
