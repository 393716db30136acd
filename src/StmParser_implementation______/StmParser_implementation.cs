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
      int count;
      List<StmBase> list;
      list = stms;
      count = list.Count;
      return count;
   }
   
   /// <summary>
   /// Flattens the block chain starting at curr into one statement list, then applies replacements
   /// or re-emits pending assignments depending on how the walk ended.
   /// </summary>
   public static List<StmBase> GetBlockChain(StmBlock curr, bool allow_final_opt, HashSet<StmBlock> waiting) {
      List<StmBase> result;
      var prev_bls = new Dictionary<StmBlock, OptBlockBackupData>();
      List<List<StmBase>> chains;
      chains = new List<List<StmBase>>();
      List<ExprStmOptContainer> containers;
      containers = new List<ExprStmOptContainer>();
      Dictionary<ExprStmOptContainer, StmBase> replacements;
      replacements = new Dictionary<ExprStmOptContainer, StmBase>();
      Dictionary<string, OptExprWrapper> wrappers;
      wrappers = new Dictionary<string, OptExprWrapper>();
      HashSet<string> nvn = new HashSet<string>();
      HashSet<string> svn = new HashSet<string>();
      // The object-variable set exists only when final optimization is on; otherwise it stays
      // null.
      HashSet<string> ovn = allow_final_opt ? new HashSet<string>() : null;
      Func<StmBase, StmBase> identityProc;
      identityProc = (StmBase w) => {
         return w;
      }
      ;
      Func<StmBase, StmBase> opt_proc;
      // Without final optimization statements pass through unchanged.
      opt_proc = allow_final_opt ? (StmBase w) => OptimizeStm(w, nvn, svn, ovn) : identityProc;
      GBCResT res;
      res = GetBlockChain(curr, curr, ref nvn, ref svn, ref ovn, prev_bls, chains, ref containers, ref replacements, ref wrappers, opt_proc, identityProc);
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
            result[result.LastIndexOf(target)] = target.ReplaceVar(container.e.vname, container.e.e);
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
   
   public static int CountBlockStmtsCopy(List<StmBase> stms) {
      int count;
      List<StmBase> list;
      list = stms;
      count = list.Count;
      return count;
   }
   
   /// <summary>
   /// Returns the expression statement held by a container, for use in the query projections above.
   /// </summary>
   public static ExprStm GetExprStm(ExprStmOptContainer container) {
      ExprStm stm;
      ExprStmOptContainer source;
      source = container;
      stm = source.e;
      return stm;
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

public class MarkerAttribute: Attribute {
}
}
