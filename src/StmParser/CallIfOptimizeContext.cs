/*
 * Holds prev_bls and the two name sets of an Optimize pass so that OptimizeStatement can serve as
 * the delegate OperCallIf.Simplify uses to optimize the call it builds, with the same inputs.
 */
using System.Collections.Generic;

namespace StmParser
{
    public class CallIfOptimizeContext
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> NumVarNames;
        public HashSet<string> StrVarNames;
        public CallIfOptimizeContext(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn)
        {
            prev_bls = _prev_bls;
            NumVarNames = _nvn;
            StrVarNames = _svn;
        }
        public StmBase OptimizeStatement(StmBase stm)
        {
            return stm.Optimize(prev_bls, NumVarNames, StrVarNames);
        }
    }
}
