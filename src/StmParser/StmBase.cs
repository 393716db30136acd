/*
 * Defines the abstract base for parsed script statements and the static helpers they share.
 * FromString builds a statement from text: a leading "!" makes a directive, an "=" in the first
 * parameter makes an expression statement, and anything else becomes an operator. Load rebuilds a
 * statement from a type byte followed by subclass data. Each statement belongs to a block and that
 * block's script, and the block combines the delegates from GetCalc into its Execute action. The
 * optimization and variable-replacement hooks return the statement unchanged by default, so
 * subclasses override only the ones that apply to them.
 */
using ExprParser;
using PABCSystem;
using PABCSystem_implementation______;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace StmParser
{
    public abstract class StmBase
    {
        /// <summary>
        /// One instance shared by every statement.
        /// </summary>
        internal static NumberFormatInfo NumberFormat = new NumberFormatInfo();
        
        /// <summary>
        /// Set by FromString, or by StmBlock.Load after StmBase.Load returns.
        /// </summary>
        public StmBlock Block;
        public Script OwnerScript;
        
        /// <summary>
        /// StmBlock.Seal joins these delegates, in order, with those of the block's other
        /// statements; an empty sequence adds nothing.
        /// </summary>
        public abstract IEnumerable<Action<ExecutingContext>> GetCalc();
        
        public abstract bool IsSame(StmBase stm);
        
        /// <summary>
        /// StmBase.Load reads this data back: it first reads one type byte (0 expression, 1
        /// operator, 2 directive) and then hands the reader to that subclass's Load.
        /// </summary>
        public abstract void Save(BinaryWriter bw);
        
        // OPTIMIZE_OPERATIONS SUPPORT
        public virtual StmBase Optimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn)
        {
            return this;
        }
        
        public virtual StmBase FinalOptimize(IEnumerable<StmBlock> prev_bls, HashSet<string> nvn, HashSet<string> svn, HashSet<string> ovn)
        {
            // By default the extra ovn set is ignored and the ordinary pass runs.
            return Optimize(prev_bls, nvn, svn);
        }
        // END OPTIMIZE_OPERATIONS SUPPORT
        
        public virtual IEnumerable<OptExprWrapper> GetAllExprs()
        {
            // With no expressions, FindVarUsages yields nothing and ResetExprDelegats does
            // nothing.
            return new OptExprWrapper[0];
        }
        
        // VAR_PROCESSING SUPPORT
        
        public virtual StmBase ReplaceVar(string vname, ExprParser.OptExprBase oe, string[] envn, string[] esvn, string[] eovn)
        {
            return this;
        }
        
        public virtual void CheckSngDef()
        {
            
        }
        
        public StmBase ReplaceVar(string vname, OptExprWrapper oe)
        {
            // Unpacks the wrapper into its main expression and its numeric, string and object
            // variable name arrays.
            return ReplaceVar(vname, oe.GetMain(), oe.n_vars_names, oe.s_vars_names, oe.o_vars_names);
        }
        
        public virtual bool DoesRewriteVar(string vn)
        {
            // By default a statement is treated as not assigning any variable.
            return false;
        }
        // END VAR_PROCESSING SUPPORT
        
        // HELPER FUNCTIONS
        
        public IEnumerable<OptExprWrapper> FindVarUsages(string vn)
        {
            return GetAllExprs().Where(new VariableUseFilter(vn).UsesVariable);
        }
        
        public void ResetExprDelegats()
        {
            // StmBlock.Seal calls this before it gathers GetCalc, so expression delegates are
            // reset first.
            foreach(var el in GetAllExprs())
                el.ResetCalc();
        }
        // END HELPER FUNCTIONS
        
        public static string ObjToStr(object o)
        {
            return OptExprBase.ObjToStr(o);
        }
        
        public static double ObjToNum(object o)
        {
            return OptExprBase.ObjToNum(o);
        }
        
        public static int NumToInt(object context, double n)
        {
            // NaN and the infinities have no integer value, and the BigInteger constructor throws
            // OverflowException on them, so they are rejected first with the script's own
            // exception.
            if(double.IsNaN(n) || double.IsInfinity(n))
                throw new CannotConvertToIntException(context, n);
            // The BigInteger constructor truncates toward zero: 2.9 becomes 2 and -2.9 becomes -2.
            var bi = new BigInteger(n);
            // The range is checked on the BigInteger, so a value such as 3e9 is reported instead
            // of wrapping when cast.
            if(bi < int.MinValue || bi > int.MaxValue)
                throw new CannotConvertToIntException(context, bi);
            return (int)bi;
        }
        
        public static byte NumToKeyCode(Script scr, double n)
        {
            // Key codes are the Windows virtual-key codes 1..254.
            var res = NumToInt(null, n);
            // NumToInt gets a null context here, so only this range error carries the script. For
            // example, 255.7 truncates to 255 and is rejected, and 0.5 truncates to 0 and is
            // rejected.
            if(res < 1 || res > 254)
                throw new InvalidKeyCodeException(scr, res);
            return (byte)res;
        }
        
        public static byte NumToMouseButton(Script scr, double n)
        {
            // Buttons are numbered as their virtual-key codes: 1 left, 2 right, 4 middle.
            var res = NumToInt(null, n);
            // Only these three values pass; 3, for example, is rejected even though it lies
            // between them.
            if(res != 1 && res != 2 && res != 4)
                throw new InvalidMouseKeyCodeException(scr, res);
            return (byte)res;
        }
        
        public static StmBase FromString(StmBlock bl, string s, string[] par)
        {
            StmBase res;
            // The "!" test runs on the whole string before the "=" test on par[0], so a directive
            // that contains "=" is still parsed as a directive.
            if(s.StartsWith("!"))
                res = DrctStmBase.FromString(bl, s, par);
            else if(par[0].Contains("="))
                res = new ExprStm(bl, s);
            else
                res = OperStmBase.FromString(bl, par);
            // A null from the subclass parser is passed through without setting any fields.
            if(res == null)
                return null;
            res.Block = bl;
            res.OwnerScript = bl.OwnerScript;
            return res;
        }
        
        public static StmBase Load(BinaryReader br, StmBlock[] bls)
        {
            var tp = br.ReadByte();
            switch (tp)
            {
                case 0:
                    return ExprStm.Load(br,bls);
                case 1:
                    return OperStmBase.Load(br,bls);
                case 2:
                    return DrctStmBase.Load(br,bls);
                default:
                    throw new InvalidStmTException(tp);
            }
        }
        
        /// <summary>
        /// Appends the sections " NumChecks={…}", " StrChecks={…}", " Nums={…}", " Strs={…}" and "
        /// Objs={…}" in that order, and leaves out any section that is empty. Check names keep
        /// duplicates across expressions, but variable names go through a HashSet. For example, if
        /// two expressions both use numeric x, the output contains " Nums={x}".
        /// </summary>
        public static void AddVarTypesComments(StringBuilder res, IEnumerable<OptExprWrapper> oes)
        {
            // oes is enumerated five times, so a lazy sequence is evaluated once for each list.
            var nv = oes.SelectMany<OptExprWrapper,string>(GetNumCheckNames).ToList();
            var sv = oes.SelectMany<OptExprWrapper,string>(GetStrCheckNames).ToList();
            var n = oes.SelectMany<OptExprWrapper,string>(GetNumVarNames).ToHashSet().ToList();
            var s = oes.SelectMany<OptExprWrapper,string>(GetStrVarNames).ToHashSet().ToList();
            var o = oes.SelectMany<OptExprWrapper,string>(GetObjVarNames).ToHashSet().ToList();
            if(nv.Count > 0)
            {
                res.Append(" NumChecks={");
                res.Append(nv[0]);
                foreach(var s1 in nv.Skip(1))
                {
                    res.Append(", ");
                    res.Append(s1);
                }
                res.Append("}");
            }
            if(sv.Count > 0)
            {
                res.Append(" StrChecks={");
                res.Append(sv[0]);
                foreach(var s1 in sv.Skip(1))
                {
                    res.Append(", ");
                    res.Append(s1);
                }
                res.Append("}");
            }
            if(n.Count > 0)
            {
                res.Append(" Nums={");
                res.Append(n[0]);
                foreach(var s1 in n.Skip(1))
                {
                    res.Append(", ");
                    res.Append(s1);
                }
                res.Append("}");
            }
            if(s.Count > 0)
            {
                res.Append(" Strs={");
                res.Append(s[0]);
                foreach(var s1 in s.Skip(1))
                {
                    res.Append(", ");
                    res.Append(s1);
                }
                res.Append("}");
            }
            if(o.Count > 0)
            {
                res.Append(" Objs={");
                res.Append(o[0]);
                foreach(var s1 in o.Skip(1))
                {
                    res.Append(", ");
                    res.Append(s1);
                }
                res.Append("}");
            }
        }
        
        public static void AddVarTypesComments(StringBuilder res, params OptExprWrapper[] oes)
        {
            AddVarTypesComments(res, oes.AsEnumerable());
        }
        
        /// <summary>
        /// Returns true only for a static reference whose target is not yet in prev_bls, and whose
        /// target's last statement, when it refers to blocks, has every reference pass this same
        /// test. Dynamic references and cycles give false. A static reference with a null target
        /// gives true unless prev_bls contains null.
        /// </summary>
        public static bool CheckCanUnwrapJumpCall_If(List<StmBlock> prev_bls, StmBlockRef @ref)
        {
            var res = false;
            var cref = @ref as StaticStmBlockRef;
            if(cref != null && !prev_bls.Contains(cref.bl))
            {
                res = true;
                var ir = cref.bl == null ? null : cref.bl.Statements.LastOrDefault() as IFileRefStm;
                if(ir != null)
                {
                    // The copy keeps the caller's list, and sibling branches, from seeing this
                    // block as visited.
                    prev_bls = prev_bls.ToList();
                    prev_bls.Add(cref.bl);
                    // && short-circuits, so after the first false the remaining references are not
                    // recursed into.
                    foreach(var r in ir.GetRefs())
                        res = res && CheckCanUnwrapJumpCall_If(prev_bls, r);
                }
            }
            return res;
        }
        
        public StmBase()
        {
        }
        
        /// <summary>
        /// These five selectors are passed as method groups to SelectMany in AddVarTypesComments.
        /// </summary>
        public static IEnumerable<string> GetNumCheckNames(OptExprWrapper oe)
        {
            return oe.NumChecks.Keys;
        }
        
        public static IEnumerable<string> GetStrCheckNames(OptExprWrapper oe)
        {
            return oe.StrChecks.Keys;
        }
        
        public static IEnumerable<string> GetNumVarNames(OptExprWrapper oe)
        {
            return oe.n_vars_names;
        }
        
        public static IEnumerable<string> GetStrVarNames(OptExprWrapper oe)
        {
            return oe.s_vars_names;
        }
        
        public static IEnumerable<string> GetObjVarNames(OptExprWrapper oe)
        {
            return oe.o_vars_names;
        }
    }
}
