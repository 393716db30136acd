/*
 * Literal leaves of the expression tree: a numeric constant, a string constant and null, plus a
 * base for object-typed nodes whose value sits in an untyped res field. Each literal's Save writes
 * the NonOptimizible opcode byte, then a type code byte, then its value if it has one. ToString
 * renders the literal as script text.
 */
using System;
using ScriptParser;
using PABCSystem;
using System.IO;
using System.Runtime.CompilerServices;

namespace ExprParser
{
    public abstract class OptOExprBase : OptExprBase
    {
        /// <summary>
        /// Holds the node's value as an untyped object, which is why GetResType reports object
        /// rather than a concrete type.
        /// </summary>
        public object res;

        public override object GetRes() => res;

        public override Type GetResType() => typeof(object);
    }

    public sealed class OptNLiteralExpr : OptNExprBase, IOptLiteralExpr
    {
        public OptNLiteralExpr(double val)
        {
            res = val;
        }

        protected internal OptNLiteralExpr()
        {
        }

        public override OptExprBase Copy() => new OptNLiteralExpr(this.res);

        public override bool IsSame(IOptExpr oe)
        {
            if (oe is OptNLiteralExpr ores)
                return ores.res == this.res;
            return false;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)BinOpcodes.NonOptimizible);
            bw.Write((byte)TypeCodes.NExpr);
            // The value follows the two header bytes, so a reader must consume the opcode and type
            // code before the number.
            bw.Write(this.res);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return this.res.ToString(NumberFormat);
        }
    }

    public sealed class OptSLiteralExpr : OptSExprBase, IOptLiteralExpr
    {
        public OptSLiteralExpr(string val)
        {
            res = val;
        }

        protected internal OptSLiteralExpr()
        {
        }

        public override OptExprBase Copy() => new OptSLiteralExpr(this.res);

        public override bool IsSame(IOptExpr oe)
        {
            if (oe is OptSLiteralExpr ores && ores.res == this.res)
                return true;
            return false;
        }

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)BinOpcodes.NonOptimizible);
            bw.Write((byte)TypeCodes.SExpr);
            bw.Write(this.res);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var str = "";
            var esc = res.EscapeStrSyms();
            if (esc.Length > 100)
                str = $"\"{esc.Substring(0, 100)}...\"[{esc.Length}]";
            else
                str = $"\"{esc}\"";
            return str;
        }
    }

    public sealed class OptNullLiteralExpr : OptOExprBase, IOptLiteralExpr
    {
        public OptNullLiteralExpr()
        {
            res = null;
        }

        public override OptExprBase Copy() => new OptNullLiteralExpr();

        public override bool IsSame(IOptExpr oe) => oe is OptNullLiteralExpr;

        public override void Save(BinaryWriter bw)
        {
            bw.Write((byte)BinOpcodes.NonOptimizible);
            // Null has no value to store, so only the two header bytes are written.
            bw.Write((byte)TypeCodes.NullExpr);
        }

        public override string ToString(string[] nvn, string[] svn, string[] ovn)
        {
            return "null";
        }
    }
}
