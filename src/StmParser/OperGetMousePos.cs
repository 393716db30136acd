using System;

namespace StmParser
{
    public sealed partial class OperGetMousePos
    {
        /// <summary>
        /// Reads the real cursor position; SetVar keeps numbers only as doubles.
        /// </summary>
        internal unsafe void Calc(ExecutingContext ec)
        {
            MiscData.Point p;
            GetCursorPos(&p);
            ec.SetVar(this.x, (double)p.x);
            ec.SetVar(this.y, (double)p.y);
        }
    }
}
