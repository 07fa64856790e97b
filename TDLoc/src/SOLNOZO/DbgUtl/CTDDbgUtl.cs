/*
 * Both debug output methods accept a message and return without doing anything.
 */
using System;

namespace SOLNOZO.DbgUtl
{
    class CTDDbgUtl
    {
        static public void OutputMsg(String strMsg)
        {
            return;
        }
        static public void OutputError(String strMsg)
        {
            return;
        }
    }
}
