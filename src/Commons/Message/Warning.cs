/*
 * Warning-kind message; its only constructor always passes sheet number 0.
 */
namespace PelbeTix.Commons.Message
{
    public class Warning : Base
    {
        public Warning(string sMessage, int nLineNr, string sField) : base(sMessage, nLineNr, sField, 0) { }
    }
}
