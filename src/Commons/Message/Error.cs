/*
 * Error-kind message; the three-argument constructor passes sheet number 0, the four-argument one
 * its own.
 */
namespace PelbeTix.Commons.Message
{
    public class Error : Base
    {
        public Error(string sMessage, int nLineNr, string sField) : base(sMessage, nLineNr, sField, 0) { }
        public Error(string sMessage, int nLineNr, string sField, int iSheetNr) : base(sMessage, nLineNr, sField, iSheetNr) { }
    }
}
