/*
 * Bundles the arguments of a FinalOptimize call so that FinalOptimizeStatement can be handed to
 * OperCallIf.Simplify as a one-argument delegate. That delegate runs FinalOptimize on the
 * replacement statement with the same block list and the same three name sets.
 */
using System.Collections.Generic;

namespace StmParser
{
    public class CallIfFinalOptimizeContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;
        public HashSet<string> ObjVarNames;
        public CallIfFinalOptimizeContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            prev_bls = _prev_bls;
            NumVarNames = _nvn;
            StrVarNames = _svn;
            ObjVarNames = _ovn;
        }
        public StmBase FinalOptimizeStatement(StmBase stm)
        {
            return stm.FinalOptimize(prev_bls, NumVarNames, StrVarNames, ObjVarNames);
        }
    }
}
