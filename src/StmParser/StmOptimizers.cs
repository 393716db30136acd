using System.Collections.Generic;
using System.Linq.Expressions;

namespace StmParser
{
    /// <summary>
    /// Carries the optimization context so that each statement can be optimized with one call, for
    /// example from a LINQ Select.
    /// </summary>
    public class StmOptimizer
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> DefinedVarNames;
        public HashSet<string> SingleDefVarNames;

        /// <summary>
        /// The sets are stored by reference, so every statement optimized through this instance
        /// adds to and removes from the caller's sets.
        /// </summary>
        public StmOptimizer(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn)
        {
            this.prev_bls = _prev_bls;
            this.DefinedVarNames = _nvn;
            this.SingleDefVarNames = _svn;
        }

        protected internal StmOptimizer()
        {
        }

        public StmBase OptimizeStmt(StmBase stm)
        {
            return stm.Optimize(prev_bls, DefinedVarNames, SingleDefVarNames);
        }
    }

    /// <summary>
    /// The same as StmOptimizer, but for the final pass, which also tracks override variable names.
    /// </summary>
    public class StmFinalOptimizer
    {
        public IEnumerable<StmBlock> prev_bls;
        public HashSet<string> DefinedVarNames;
        public HashSet<string> SingleDefVarNames;
        public HashSet<string> OverrideVarNames;

        public StmFinalOptimizer(IEnumerable<StmBlock> _prev_bls, HashSet<string> _nvn, HashSet<string> _svn, HashSet<string> _ovn)
        {
            this.prev_bls = _prev_bls;
            this.DefinedVarNames = _nvn;
            this.SingleDefVarNames = _svn;
            this.OverrideVarNames = _ovn;
        }

        protected internal StmFinalOptimizer()
        {
        }

        public StmBase FinalOptimizeStmt(StmBase stm)
        {
            return stm.FinalOptimize(prev_bls, DefinedVarNames, SingleDefVarNames, OverrideVarNames);
        }
    }
}
