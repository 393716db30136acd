namespace StmParser_implementation______ {
using PABCSystem_implementation______;
using ExprParser_implementation______;
using PABCSystem;
using StmParser;
using ExprParser;
using LocaleData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

[Marker]
public partial class StmParser_implementation______ {
   public const GBCResT GBCR_done = GBCResT.GBCR_done;
   
   public const GBCResT GBCR_all_loop = GBCResT.GBCR_all_loop;
   
   public const GBCResT GBCR_found_loop = GBCResT.GBCR_found_loop;
   
   public const GBCResT GBCR_context_halt = GBCResT.GBCR_context_halt;
   
   public const GBCResT GBCR_nonconst_context_jump = GBCResT.GBCR_nonconst_context_jump;
   
   public static object[] ScratchBufferOne;
   public static object[] ScratchBufferTwo;
   public static object[] ScratchBufferThree;
   public static int CountBlockStmts(List<StmBase> stms) {
      return stms.Count;
   }
   
   /// <summary>
   /// Flattens the block chain starting at curr into one statement list, then applies replacements
   /// or re-emits pending assignments depending on how the walk ended.
   /// </summary>
   public static List<StmBase> GetBlockChain(StmBlock curr, bool allow_final_opt, HashSet<StmBlock> waiting) {
      List<StmBase> result;
      var prev_bls = new Dictionary<StmBlock, OptBlockBackupData>();
      List<List<StmBase>> chains = new List<List<StmBase>>();
      List<ExprStmOptContainer> containers = new List<ExprStmOptContainer>();
      Dictionary<ExprStmOptContainer, StmBase> replacements = new Dictionary<ExprStmOptContainer, StmBase>();
      Dictionary<string, OptExprWrapper> wrappers = new Dictionary<string, OptExprWrapper>();
      HashSet<string> nvn = new HashSet<string>();
      HashSet<string> svn = new HashSet<string>();
      // The object-variable set exists only when final optimization is on; otherwise it stays
      // null.
      HashSet<string> ovn = allow_final_opt ? new HashSet<string>() : null;
      Func<StmBase, StmBase> identityProc = (StmBase w) => {
         return w;
      };
      Func<StmBase, StmBase> opt_proc;
      // Without final optimization statements pass through unchanged.
      opt_proc = allow_final_opt ? (StmBase w) => OptimizeStm(w, nvn, svn, ovn) : identityProc;
      GBCResT res = GetBlockChain(curr, curr, ref nvn, ref svn, ref ovn, prev_bls, chains, ref containers, ref replacements, ref wrappers, opt_proc, identityProc);
      // Capacity is the sum of all chain lengths, so the copies below need no regrowth.
      result = new List<StmBase>(chains.Sum(new Func<List<StmBase>, int>(CountBlockStmtsCopy)));
      foreach (var chain in chains) {
         global::PABCSystem_implementation______.PABCSystem_implementation______.atv<StmBase>(result, chain);
      }
      switch (res) {
         // After a completed or halted chain, each replacement container's own statement is
         // dropped and its variable is substituted into the last occurrence of its target
         // statement.
         case GBCR_done: case GBCR_context_halt: foreach (var container in replacements.Keys) {
            result.Remove(container.e);
            var target = replacements[container];
            result[result.LastIndexOf(target)] = target.ReplaceVar(container.e.vname, container.e.ExprWrapper);
         }
         
         break;
         
         // When a loop was found, reproduced container statements and wrapper assignments are
         // appended; on a non-constant context jump they go before the final statement so the jump
         // stays last.
         case GBCR_found_loop: case GBCR_nonconst_context_jump: result.InsertRange(res == GBCResT.GBCR_nonconst_context_jump ? result.Count - 1 : result.Count, global::PABCSystem_implementation______.PABCSystem_implementation______.atu<StmBase>(from w in containers select w.ReproduceStm(), from w in wrappers select w.Value.CreateAssignStm(w.Key)));
         break;
         
         // For a full loop, the final variable chain is built from a copy of the result so
         // appending to result does not disturb the enumeration.
         case GBCR_all_loop: result.AddRange(ExprStmOptContainer.GetFinalVarChain(result.ToList(), global::PABCSystem_implementation______.PABCSystem_implementation______.atu<ExprStm>(from w in containers select GetExprStm(w), from w in wrappers select w.Value.CreateAssignStm(w.Key)), opt_proc));
         break;
      }
      switch (res) {
         // Only a found loop keeps curr.next, queuing it in waiting; done, halt and non-constant
         // jump cut the chain here.
         case GBCR_context_halt: case GBCR_done: case GBCR_nonconst_context_jump: curr.next = null;
         break;
         
         case GBCR_found_loop: global::PABCSystem_implementation______.PABCSystem_implementation______.atv<StmBlock>(ref waiting, curr.next);
         break;
         case GBCR_all_loop: break;
      }
      return result;
   }
   
   /// <summary>
   /// Walks from curr along next and constant jumps, adding each block's optimized statements to
   /// chains. An assignment of a literal is held back in containers and its value is put into the
   /// statements after it; the held-back assignments are written out where the walk ends. prev_bls
   /// keeps, for each walked block, the walk state on entering it, so a loop back into the middle of
   /// the chain cuts the chain there.
   /// </summary>
   public static GBCResT GetBlockChain(StmBlock start, StmBlock curr, ref HashSet<string> nvn, ref HashSet<string> svn, ref HashSet<string> ovn, Dictionary<StmBlock, OptBlockBackupData> prev_bls, List<List<StmBase>> chains, ref List<ExprStmOptContainer> containers, ref Dictionary<ExprStmOptContainer, StmBase> replacements, ref Dictionary<string, OptExprWrapper> wrappers, Func<StmBase, StmBase> opt_proc, Func<StmBase, StmBase> identity) {
      List<StmBase> chain;
      StmBase last_jump = null;
      StmBlock next;
      StmBlock cut = null;
      prev_bls[curr] = new OptBlockBackupData(chains.Count, containers);
      chain = new List<StmBase>();
      chains.Add(chain);
      foreach (var stm0 in curr.Statements) {
         var stm = stm0;
         foreach (var c in containers)
            if (stm.FindVarUsages(c.e.vname).Any())
               stm = stm.ReplaceVar(c.e.vname, c.e.ExprWrapper.GetMain().Copy(), new string[0], new string[0], new string[0]);
         stm = opt_proc == identity ? stm.Optimize(prev_bls.Keys, nvn, svn) : opt_proc(stm);
         if (stm == null)
            continue;
         // A held-back value that this statement overwrites is never read again.
         containers.RemoveAll(c => stm.DoesRewriteVar(c.e.vname));
         if (stm is ExprStm es && es.ExprWrapper.GetMain() is IOptLiteralExpr)
            containers.Add(new ExprStmOptContainer(es));
         else {
            chain.Add(stm);
            if (stm is IContextJumpOper)
               last_jump = stm;
         }
      }
      // Only re-emitted assignments may follow the block's jump, so its last jump decides where
      // control goes.
      if (last_jump is OperConstJump cj) {
         chain.Remove(cj);
         next = cj.CalledBlock;
      }
      else if (last_jump is ICallOper) {
         if (curr == start)
            // The call stays last in its own block, and the continuation of that block survives.
            return GBCR_found_loop;
         // A block that calls is not merged into another chain: the chain stops in front of it.
         next = cut = curr;
      }
      else if (last_jump is OperHalt) {
         FlushContainers(chains, containers);
         return GBCR_context_halt;
      }
      else if (last_jump != null)
         return GBCR_nonconst_context_jump;
      else
         next = curr.next;
      if (next == null) {
         // Variables outlive a return, so the held-back assignments are written out here.
         FlushContainers(chains, containers);
         return GBCR_done;
      }
      if (cut == null && prev_bls.ContainsKey(next)) {
         cut = next;
         if (next == start && start.Label == "")
            // A continuation block has no label to jump back to, so the loop is cut at its first
            // labelled block instead.
            cut = prev_bls.Where(a => a.Key.Label != "").OrderBy(a => a.Value.chains_count).Select(a => a.Key).FirstOrDefault() ?? start;
         if (cut == start) {
            if (opt_proc != identity) {
               // Final optimization assumes nothing is defined at start, which no longer holds
               // when the chain comes back to it: walk again without it.
               chains.Clear();
               prev_bls.Clear();
               containers = new List<ExprStmOptContainer>();
               nvn = new HashSet<string>();
               svn = new HashSet<string>();
               ovn = new HashSet<string>();
               return GetBlockChain(start, start, ref nvn, ref svn, ref ovn, prev_bls, chains, ref containers, ref replacements, ref wrappers, identity, identity);
            }
            start.next = start;
            return GBCR_all_loop;
         }
      }
      if (cut != null) {
         // The chain is cut where cut was entered, with the walk state of that moment.
         var bd = prev_bls[cut];
         chains.RemoveRange(bd.chains_count, chains.Count - bd.chains_count);
         containers = bd.containers;
         start.next = cut;
         return GBCR_found_loop;
      }
      if (chains.Sum(a => a.Count) + containers.Count + next.Statements.Count > start.OwnerScript.settings.max_block_size) {
         start.next = next;
         return GBCR_found_loop;
      }
      return GetBlockChain(start, next, ref nvn, ref svn, ref ovn, prev_bls, chains, ref containers, ref replacements, ref wrappers, opt_proc, identity);
   }
   
   public static void FlushContainers(List<List<StmBase>> chains, List<ExprStmOptContainer> containers) {
      chains.Add(containers.ConvertAll(a => a.ReproduceStm()));
      containers.Clear();
   }
   
   /// <summary>
   /// The final pass of one statement: OptimizeStm runs without the walked blocks, so an empty list
   /// stands for them.
   /// </summary>
   public static StmBase OptimizeStm(StmBase stm, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn) {
      return stm.FinalOptimize(new StmBlock[0], nvn, svn, ovn);
   }
   
   public static int CountBlockStmtsCopy(List<StmBase> stms) {
      return stms.Count;
   }
   
   /// <summary>
   /// Returns the expression statement held by a container, for use in the query projections above.
   /// </summary>
   public static ExprStm GetExprStm(ExprStmOptContainer container) {
      return container.e;
   }
   
   /// <summary>
   /// Failures are printed and the method waits for an input line instead of rethrowing, so parsing
   /// continues without the locale.
   /// </summary>
   public static void LoadParsingLocale() {
      try {
         global::LocaleData.LocaleData.LoadLocale("#Parsing");
      }
      catch (Exception ae) {
         global::PABCSystem.PABCSystem.Writeln(ae);
         global::PABCSystem.PABCSystem.Readln();
      }
   }
}

/// <summary>
/// A held-back assignment of a literal; e keeps its block, so the reproduced statement belongs to
/// the same file.
/// </summary>
public class ExprStmOptContainer {
   public ExprStm e;
   
   public ExprStmOptContainer(ExprStm e) {
      this.e = e;
   }
   
   public StmBase ReproduceStm() {
      return new ExprStm(e.vname, e.ExprWrapper, e.Block, e.OwnerScript);
   }
   
   /// <summary>
   /// A chain that loops back to its start has no way out, so only the held-back assignments whose
   /// variables the loop reads again are written out before it restarts.
   /// </summary>
   public static IEnumerable<StmBase> GetFinalVarChain(List<StmBase> stms, IEnumerable<ExprStm> vars, Func<StmBase, StmBase> opt_proc) {
      return from e in vars where stms.Any(a => a.FindVarUsages(e.vname).Any()) select opt_proc(e);
   }
}

/// <summary>
/// The walk state on entering a block: how many chains were there and which assignments were held
/// back.
/// </summary>
public class OptBlockBackupData {
   public int chains_count;
   public List<ExprStmOptContainer> containers;
   
   public OptBlockBackupData(int chains_count, List<ExprStmOptContainer> containers) {
      this.chains_count = chains_count;
      this.containers = containers.ToList();
   }
}

public class MarkerAttribute: Attribute {
}
}
