/*
 * Base for function-call nodes whose result is a number. Args holds the arguments, and each
 * concrete subclass supplies three things: the declared argument types (GetTps), validation
 * (CheckParams) and a factory (GetNewInst) that builds a node of its own kind over new arguments.
 * Copying and rewriting both rebuild the node through that factory. Optimize first optimizes the
 * arguments and validates them. When every argument is a literal, it runs the GetCalc actions and
 * wraps the resulting res in a numeric literal. Save writes only the argument count and the
 * arguments, and the name is handed to the loading constructor by its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PABCSystem;
using PABCImpl = PABCSystem_implementation______.PABCSystem_implementation______;
namespace ExprParser
{
    /// <summary>
    /// Описывает функцию, которая имеет число как результат выполнения
    /// </summary>
    public abstract class OptNFuncExpr : OptNExprBase, IOptFuncExpr
    {
		/// <summary>
		/// Имя функции
		/// </summary>
		public string name;

		/// <summary>
		/// Параметры функции
		/// </summary>
		public OptExprBase[] Args;

		/// <summary>
		/// Инициализирует класс
		/// </summary>
		public void InitName()
        {
            // A null name becomes the empty string; any other value is left unchanged.
            if (string.IsNullOrEmpty(name))
                name = "";
        }

        public abstract IOptFuncExpr GetNewInst(OptExprBase[] par);
        public abstract Type[] GetTps();
        public abstract void CheckParams();

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // need_copy turns true as soon as f returns a different object for any argument, so a
            // call whose arguments are all untouched is returned as itself rather than rebuilt.
            bool need_copy = false;
            OptExprBase transform(OptExprBase a)
            {
                var res = f(a) as OptExprBase;
                if (a != res) need_copy = true;
                return res;
            }
            var newpar = Args.ConvertAll(transform);
            return need_copy ? GetNewInst(newpar) : this;
        }

        public override OptExprBase Copy()
        {
            // Deep copy: every argument is copied before the factory builds the new node.
            return (OptExprBase)GetNewInst(Args.ConvertAll(a => a.Copy()));
        }

        protected internal void CheckParamsBase()
        {
            var tps = GetTps();
            // Example: if GetTps returns two types and three arguments are present, the count
            // exception is thrown before any argument type is looked at.
            if (Args.Length != tps.Length) throw new InvalidFuncParamCountException(this, name, tps.Length, Args.Length);
            for (var i = 0; i < tps.Length; i++)
            {
                // An argument whose result type is object is accepted for any declared slot; every
                // other argument must match its slot type exactly.
                if (Args[i].GetResType() != tps[i] && Args[i].GetResType() != typeof(object))
                    throw new InvalidFuncParamTypesException(this, name, i, tps[i], Args[i].GetResType());
            }
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            var optimized = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptNFuncExpr;
            // Validation runs on the rewritten node, because optimizing the arguments may have
            // changed their result types.
            optimized.CheckParams();
            // All is true for an empty argument array, so a call without arguments is folded too.
            if (optimized.Args.All(a => a is IOptLiteralExpr))
            {
                // Every action GetCalc yields is run in order, and the folded value is whatever
                // res holds afterwards.
                foreach (var a in optimized.GetCalc()) a();
                return new OptNLiteralExpr(optimized.res);
            }
            else return optimized;
        }

        public override void ClampLists()
        {
            foreach (var x in Args) x.ClampLists();
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            // The call produces a number, so a context that forbids numbers is a type conflict.
            if (!CB_N) throw new ConflictingExprTypesException(null, null);
            var tps = GetTps();
            for (int i = 0; i < tps.Length; i++)
            {
                // A slot typed string forbids numbers and a slot typed double forbids strings; a
                // slot of any other type, such as object, leaves both open to the argument.
                Args[i].DeduseVarsTypes(anvn, asvn, aovn, gnvn, gsvn, govn, lnvn, lsvn, lovn, tps[i] != typeof(string), tps[i] != typeof(double), NumChecks, StrChecks);
            }
        }

        public override bool IsSame(IOptExpr oe)
        {
            bool ret = false;
            var other = oe as OptNFuncExpr;
            // Two calls match only when their names, their argument counts and every argument pair
            // in order all match; the concrete subclass is not compared.
            if (other != null && other.name == name && other.Args.Length == Args.Length)
                ret = other.Args.ZipTuple(Args).All(z => z.Item1.IsSame(z.Item2));
            return ret;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return Args.SelectMany(a => a.GetCalc());
        }

        public override void Save(BinaryWriter bw)
        {
            // Layout is an Int32 count followed by each argument, the order in which the loading
            // constructor reads them back.
            bw.Write(Args.Count());
            foreach (var x in Args)
                x.Save(bw);
        }
        public OptNFuncExpr(BinaryReader br, string name, double[] nv, string[] sv, object[] ov)
        {
            InitName();
            this.name = name;

            Args = new OptExprBase[br.ReadInt32()];
            for (int i = 0; i < Args.Length; i++)
                Args[i] = OptExprBase.Load(br, nv, sv, ov);
        }

        protected internal OptNFuncExpr()
        {
            InitName();
        }

        public override String ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            // Produces name(arg0,arg1,...) with commas and no spaces.
            PABCImpl.atv(ref sb, name);
            PABCImpl.atv(ref sb, "(");
            PABCImpl.atv(ref sb, Args[0].ToString(nvn,svn,ovn));
            for (var i = 1; i < Args.Length; i++)
            {
                PABCImpl.atv(ref sb, ",");
                PABCImpl.atv(ref sb, Args[i].ToString(nvn, svn, ovn));
            }
            PABCImpl.atv(ref sb, ")");
            return sb.ToString();
        }
    }
}
