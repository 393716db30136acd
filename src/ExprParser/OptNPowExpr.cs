/*
 * Numeric node for a chain of operands in Positive, evaluated left to right: the first operand's
 * res is combined with each later one through atz. GetCalc yields every operand's actions before
 * this node's Calc, so operand values are ready when the fold runs. Optimize proceeds in four
 * steps. It rewrites the operands and splices a nested chain that stands first into this one. It
 * then drops literal 1s after the base. Finally it folds literals: the whole chain if every
 * operand is literal, the literal tail into a literal base, or the literal exponents into one
 * product when the base is not literal. TransformAllSubExprs builds a new node only when some
 * operand actually changes.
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
	/// Описывает степень числовых выражений
	/// </summary>
    public sealed class OptNPowExpr:OptNExprBase,IOptPowExpr
    {
		/// <summary>
		/// Числа, участвующие в степени
		/// </summary>
		public List<OptNExprBase> Positive;

		/// <summary>
		/// Инициализирует класс
		/// </summary>
		public void InitPositive()
        {
            Positive = new List<OptNExprBase>();
        }

        internal void Calc()
        {
            // Reads res of the operands, so their calculation actions must have run first, which
            // GetCalc arranges.
            res = Positive[0].res;
            for (int i = 1; i < Positive.Count; i++)res = res.atz(Positive[i].res);
        }

        protected internal override IOptExpr TransformAllSubExprs(Func<IOptExpr, IOptExpr> f)
        {
            // need_copy records whether f replaced any operand; when none changed, the same node
            // and its list are returned.
            bool need_copy = false;
            OptExprBase transform(OptExprBase a)
            {
                var res = f(a) as OptExprBase;
                if (a != res) need_copy = true;
                return res;
            }
            var NewPos = Positive.ConvertAll(a => (OptNExprBase)transform(a));
            if (need_copy)
            {
                return new OptNPowExpr { Positive = NewPos };
            }
            else return this;
        }

        public OptNPowExpr(List<OptNExprBase> Positive)
        {
            // The list passed in replaces the one InitPositive created; it is stored by reference,
            // not copied.
            InitPositive();
            this.Positive = Positive;
        }

        protected internal OptNPowExpr()
        {
            InitPositive();
        }

        /// <summary>
        /// Получить копию
        /// </summary>
        public override OptExprBase Copy()
        {
            return new OptNPowExpr(Positive.ConvertAll(a => (OptNExprBase)a.Copy()));
        }

        public IEnumerable<OptExprBase> GetPositive()
        {
            // Exposes the operands through IOptPowExpr so that another chain's Optimize can read
            // them when this chain stands first in it.
            return Positive.Select(a => a as OptExprBase);
        }

        public override IOptExpr Optimize(string[] nvn, string[] svn, string[] ovn)
        {
            IOptExpr ret;
            var optimized = TransformAllSubExprs(a => a.Optimize(nvn, svn, ovn)) as OptNPowExpr;
            OptNPowExpr flat;
            // Example: ((a^b)^c) arrives with a chain as its first operand; a and b are taken from
            // it, made numeric and optimized again, then c is appended, giving one chain a^b^c.
            if (optimized.Positive[0] is IOptPowExpr first_pow)
            {
                flat = new OptNPowExpr();
                foreach (var x in first_pow.GetPositive())
                {
                    flat.Positive.Add(OptExprBase.AsDefinitelyNumExpr(x, null).Optimize(nvn, svn, ovn) as OptNExprBase);
                }
                flat.Positive.AddRange(optimized.Positive.Skip(1));//Добавление последующих элементов после первого
            }
            else flat = optimized;
            // Every literal operand equal to 1 after the base is dropped; a base of 1 stays (1^x is 1).
            var base_op = flat.Positive[0];
            // The comparison with base_op is by reference, so a 1 in the first position survives;
            // example: [2, 1, x, 1] becomes [2, x].
            flat.Positive.RemoveAll(a=>a != base_op && a is OptNLiteralExpr aa && aa.res==1);//Удаление лишних единиц
            // One operand remains when the chain had only one or all later operands were 1s, and
            // that operand replaces the node.
            if (flat.Positive.Count == 1)//Если остался один операнд, то...
            {
                ret=flat.Positive[0];
            }
            else
            {
                var literals_count = flat.Positive.Count(a => a is IOptLiteralExpr);
                // Every operand is literal, so the whole chain is folded now, the same way Calc
                // would fold it at run time.
                if (literals_count == flat.Positive.Count)//Если все операнды - литералы
                {
                    double res = flat.Positive[0].res;
                    foreach (var p in flat.Positive.Skip(1)) res = res.atz(p.res);
                    ret = new OptNLiteralExpr(res);
                }
                else if (literals_count < 2)//Если литералов меньше двух
                {
                    ret = flat;
                }
                else
                {
                    // First operand literal: later literals are folded into a fresh copy of it
                    // through atz, and non-literals keep their order after it; example: [2, x, 3]
                    // becomes [c, x], where c is 2 combined with 3.
                    if (flat.Positive[0] is OptNLiteralExpr && flat.Positive[0] is var first_lit)//Если первый литерал
                    {
                        var new_pow = new OptNPowExpr();
                        new_pow.Positive.Add(first_lit = new OptNLiteralExpr(first_lit.res));
                        foreach (var p in flat.Positive.Skip(1))
                        {
                            if (p is IOptLiteralExpr)//Если есть литерал после первого знака
                            {
                                // This overwrites res on the fresh copy of the first literal, so
                                // the node being optimized keeps its value.
                                first_lit.res = first_lit.res.atz(p.res);
                            }
                            else new_pow.Positive.Add(p);
                        }
                        ret = new_pow;
                    }
                    else//Если первый НЕ литерал
                    {
                        //a ^ 0.5 * b ^ 0.5 != (a * b) ^ 0.5 (for a<0, b<0)
                        var new_pow = new OptNPowExpr();
                        // constp collects the product of the finite literal exponents; example:
                        // [x, 2, y, 3] becomes [x, y, 6].
                        double constp = 1;
                        new_pow.Positive.Add(flat.Positive[0]);/*Первый ЭТО НЕ литерал!!!*/
                        foreach (var p in flat.Positive.Skip(1))
                        {
                            // Infinite literals are not multiplied in and stay as operands in
                            // their place.
                            if (p is IOptLiteralExpr && !double.IsInfinity(p.res))//Если есть литерал после первого знака
                            {
                                constp *= p.res;
                            }
                            else new_pow.Positive.Add(p);
                        }
                        // A product of exactly 1 adds no operand; example: [x, 0.5, 2] leaves
                        // new_pow as [x], so x itself is returned.
                        if (constp != 1) new_pow.Positive.Add(new OptNLiteralExpr(constp));
                        if (new_pow.Positive.Count == 1) ret = new_pow.Positive[0];
                        else ret = new_pow;
                    }
                }
            }
            return ret;
        }

        public override void ClampLists()
        {
            // Trims spare list capacity, then does the same in every operand.
            Positive.Capacity = Positive.Count;
            foreach(var x in Positive)
            {
                x.ClampLists();
            }
        }

        public override void DeduseVarsTypes(HashSet<string> anvn, HashSet<string> asvn, HashSet<string> aovn, HashSet<string> gnvn, HashSet<string> gsvn, HashSet<string> govn, HashSet<string> lnvn, HashSet<string> lsvn, HashSet<string> lovn, bool CB_N, bool CB_S, Dictionary<string, ExprContextArea> NumChecks, Dictionary<string, ExprContextArea> StrChecks)
        {
            if (!CB_N)//Если выражение не может быть числом
            {
                throw new ConflictingExprTypesException(null, null);
            }
            // Every operand must be numeric, with numbers allowed and strings forbidden, whatever
            // this node's own context allows.
            ExecuteOnEverySubExpr(a=>a.DeduseVarsTypes(anvn,asvn,aovn,gnvn,gsvn,govn,lnvn,lsvn,lovn, true, false, NumChecks, StrChecks));//Степень может быть только для чисел!!!
        }

        public override bool IsSame(IOptExpr oe)
        {
            bool ret = false;
            var other = oe as OptNPowExpr;
            // Order matters, so [a, b] and [b, a] do not match.
            if (other != null && other.Positive.Count == Positive.Count)
                ret = other.Positive.ZipTuple(Positive).All(z=>z.Item1.IsSame(z.Item2));
            return ret;
        }

        public override IEnumerable<Action> GetCalc()
        {
            return CalcIE();
            IEnumerable<Action> CalcIE()
            {
                foreach (var pos in this.Positive)
                {
                    foreach (var a in pos.GetCalc()) yield return a;
                }
                // Calc comes last, after every operand's actions, so it reads finished operand
                // values.
                yield return Calc;
            }
        }

        public override void Save(BinaryWriter bw)
        {
            // Two tag bytes precede the Int32 count and the operands. The loading constructor
            // reads neither tag byte, so the reader must already be past them when it is called.
            bw.Write((Byte)4);
            bw.Write((Byte)1);

            bw.Write(Positive.Count);
            foreach (var x in Positive)
                x.Save(bw);
        }
        public OptNPowExpr(BinaryReader br, double[] nv, string[] sv, object[] ov)
        {
            InitPositive();

            int count = br.ReadInt32();
            for (int i = 1; i <= count; i++)
                Positive.Add((OptNExprBase)OptExprBase.Load(br, nv, sv, ov));
        }

        public override String ToString(string[] nvn, string[] svn, string[] ovn)
        {
            var sb = new StringBuilder();
            // Output is the operands joined by ^ inside one pair of parentheses, such as (a^b^c).
            PABCImpl.atv(ref sb, "(");
            PABCImpl.atv(ref sb, Positive[0].ToString(nvn,svn,ovn));
            for (var i = 1; i < Positive.Count; i++)
            {
                PABCImpl.atv(ref sb, "^");
                PABCImpl.atv(ref sb, Positive[i].ToString(nvn, svn, ovn));
            }
            PABCImpl.atv(ref sb, ")");
            return sb.ToString();
        }
    }
}
