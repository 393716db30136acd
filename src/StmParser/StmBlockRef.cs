/*
 * Abstract reference to a target block, resolved against a script by GetBlock. Load reads a type
 * byte, 1 for static and 2 for dynamic, and dispatches on it; only the static form receives the
 * block array for resolving indices. The default hooks return no delegate, the same instance, or
 * no expressions, so subclasses override only the ones they need.
 */
using ExprParser;
using System;
using System.Collections.Generic;
using System.IO;

namespace StmParser
{
    public abstract class StmBlockRef
    {
        public abstract StmBlock GetBlock(Script scr);
        
        public abstract bool IsSame(StmBlockRef @ref);
        
        public abstract void Save(BinaryWriter bw);
        
        public virtual Action<ExecutingContext> GetCalc()
        {
            // Null means the reference adds no delegate of its own.
            return null;
        }
        
        // OPTIMIZE_OPERATIONS SUPPORT
        public virtual StmBlockRef Optimize(Script scr, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }
        
        public virtual StmBlockRef FinalOptimize(Script scr, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            return this;
        }
        // END OPTIMIZE_OPERATIONS SUPPORT
        
        // VAR_PROCESSING SUPPORT
        public virtual StmBlockRef ReplaceVar(string vname, OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return this;
        }
        
        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            return new OptExprWrapper[0];
        }
        // END VAR_PROCESSING SUPPORT
        
        public static StmBlockRef Load(BinaryReader br, StmBlock[] bls)
        {
            // Unlike StmBase.Load, byte 0 is not valid here and is rejected along with any other
            // unknown value.
            var tp = br.ReadByte();
            switch (tp)
            {
                case 1:
                    return StaticStmBlockRef.Load(br,bls);
                case 2:
                    return DynamicStmBlockRef.Load(br);
                default:
                    throw new InvalidBlRefTException(tp);
            }
        }
        
        public StmBlockRef()
        {
        }
    }
}
